/*
 * Reads the running game read-only. TryAttach finds ShooterGame and opens it with read and query
 * rights only. Initialize scans the main module for the instructions that load the engine's world
 * and name-table globals and resolves their RIP-relative displacements. Every later read starts
 * from those two globals: world -> persistent level -> actor list for scans, and world -> game
 * instance -> local player -> controller -> pawn for the player. Objects are told apart by their
 * class name, which the name table gives. All field offsets live in the Offsets table.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ArkMemoryFinder.Native;

namespace ArkMemoryFinder;

/// <summary>
/// Every reader below gates on Ready and returns empty, zero or false while it is unset, so methods
/// called before a successful Initialize, or after Dispose, touch no memory.
/// </summary>
public sealed class ArkMemory : IDisposable
{
    /// <summary>
    /// The memory layout this reader expects, in one place so that a game update means one edit.
    /// </summary>
    private static class Offsets
    {
        public const int ObjectClass = 0x10, ObjectName = 0x18;
        public const int WorldPersistentLevel = 0x30, WorldGameInstance = 0x38;
        public const int LevelActors = 0x80;
        public const int GameInstanceLocalPlayers = 0x38;
        public const int LocalPlayerController = 0x30;
        public const int ControllerPawn = 0x40;
        public const int ActorRootComponent = 0x50;
        public const int SceneRelativeLocation = 0x60;
        public const int CharacterTeam = 0x58, CharacterStatus = 0x68, CharacterDead = 0x70;
        public const int DinoTamedName = 0x78, DinoId1 = 0x88, DinoId2 = 0x8C;
        public const int DinoFemale = 0x90, DinoSleeping = 0x91, DinoBaby = 0x92, DinoBabyAge = 0x94;
        /// <summary>
        /// ReadHit copies ActorBlockSize bytes per actor and reads all object, character and dino
        /// fields from that copy, so each of those offsets plus its width must stay inside it;
        /// DinoMutationsMale at 0x9C with 4 bytes ends exactly at 0xA0.
        /// </summary>
        public const int DinoMutationsFemale = 0x98, DinoMutationsMale = 0x9C, ActorBlockSize = 0xA0;
        public const int StatusCurrent = 0x100, StatusMax = 0x140, StatusPoints = 0x180;
        public const int StatusBaseLevel = 0x190, StatusExtraLevel = 0x194, StatusExperience = 0x198;
        /// <summary>
        /// The status block is copied in one read of StatusBlockSize bytes;
        /// StatusReplicatedExperience at 0x1A0 with 4 bytes ends exactly at 0x1A4, so any new
        /// status offset needs this size raised.
        /// </summary>
        public const int StatusMaxExperience = 0x19C, StatusReplicatedExperience = 0x1A0, StatusBlockSize = 0x1A4;
        /// <summary>
        /// ReadName splits a name index into a chunk and a slot with NamesPerChunk: index 20000
        /// reads chunk 1 (20000 / 16384) at slot 3616 (20000 % 16384).
        /// </summary>
        public const int NameTableCount = 0x400, NameEntryString = 0x10, NamesPerChunk = 16384;
        /// <summary>
        /// Stat multiplies these indices by 4 because the current and max arrays hold floats, so
        /// food in the current array is the float at 0x100 + 16 = 0x110; the points array holds one
        /// byte per stat, so weight is the byte at 0x180 + 7 = 0x187.
        /// </summary>
        public const int StatHealth = 0, StatStamina = 1, StatTorpor = 2, StatFood = 4, StatWeight = 7, StatMelee = 8;
    }

    /// <summary>Teams at or above this number belong to players or tribes; lower ones are wild.</summary>
    private const int TamedTeamMinimum = 50000;

    /// <summary>mov rbx, [rip+disp32]; test rbx, rbx; je: the load of the world global.</summary>
    private static readonly byte?[] WorldPattern = { 0x48, 0x8B, 0x1D, null, null, null, null, 0x48, 0x85, 0xDB, 0x74 };
    /// <summary>mov rax, [rip+disp32]; test rax, rax; jne; mov ecx: the load of the name table.</summary>
    private static readonly byte?[] NamesPattern = { 0x48, 0x8B, 0x05, null, null, null, null, 0x48, 0x85, 0xC0, 0x75, null, 0xB9 };

    /// <summary>
    /// Resource node classes by class-name fragment; the first match wins, so rich metal comes
    /// before metal.
    /// </summary>
    private static readonly (string Fragment, string Category)[] ResourceClasses =
    {
        ("MetalRich", "富金属       "), ("Metal", "金属   "), ("Crystal", "水晶"), ("Obsidian", "黑曜石"),
        ("Oil", "石油"), ("Silica", "硅珍珠"), ("Stone", "石头")
    };

    /// <summary>The categories that ScanResources gives, in the order the resource tab lists them.</summary>
    public static IEnumerable<string> ResourceCategories => ResourceClasses.Select(x => x.Category);

    /// <summary>
    /// The process handle is owned by this instance from construction and is closed only in
    /// Dispose.
    /// </summary>
    private readonly IntPtr _handle;
    /// <summary>
    /// Initialize reads this many bytes from ModuleBase in one call, so the pattern scan sees the
    /// whole main module as one buffer.
    /// </summary>
    private readonly int _moduleSize;
    /// <summary>Shared by a worker's scan and the UI timer's reads, so it must take both at once.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _nameCache = new();
    /// <summary>
    /// Holds the address of the world global rather than the world itself; every chain dereferences
    /// it again, so a world swapped in by a map load is picked up.
    /// </summary>
    private ulong _worldGlobal;
    /// <summary>
    /// Unlike the world, the name table pointer is read once in Initialize and reused by every
    /// ReadName.
    /// </summary>
    private ulong _names;

    /// <summary>
    /// Only TryAttach calls this, after OpenProcess has returned a handle.
    /// </summary>
    private ArkMemory(int processId, IntPtr handle, ulong moduleBase, int moduleSize)
    {
        ProcessId = processId;
        _handle = handle;
        ModuleBase = moduleBase;
        _moduleSize = moduleSize;
    }

    public int ProcessId { get; }
    public ulong ModuleBase { get; }
    public bool Ready { get; private set; }

    /// <summary>The loaded map: the world object's name, read anew because a map load replaces the world.</summary>
    public string CurrentWorldName => Ready ? BaseName(ReadPointer(_worldGlobal)) : "";

    /// <summary>
    /// When several ShooterGame processes run, the first one returned is used; on success the
    /// caller owns the result and must Dispose it.
    /// </summary>
    public static bool TryAttach(out ArkMemory attached, out string message)
    {
        // Every failure path leaves attached as null, so callers must check the return value
        // before using it.
        attached = null!;
        var process = Process.GetProcessesByName("ShooterGame").FirstOrDefault();
        if (process is null)
        {
            message = "未找到 ShooterGame.exe：游戏没有运行。";
            return false;
        }
        var handle = Kernel32.OpenProcess(Kernel32.ProcessVmRead | Kernel32.ProcessQueryInformation, false, process.Id);
        if (handle == IntPtr.Zero)
        {
            message = $"无法打开进程 {process.Id}：访问被拒绝 (错误 {Marshal.GetLastWin32Error()})。";
            return false;
        }
        try
        {
            // If reading the main module throws, the catch closes the handle, because no instance
            // yet exists to own it.
            var module = process.MainModule!;
            attached = new ArkMemory(process.Id, handle, (ulong)module.BaseAddress.ToInt64(), module.ModuleMemorySize);
            message = "";
            return true;
        }
        catch (Exception ex)
        {
            Kernel32.CloseHandle(handle);
            message = "无法读取主模块：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Finds the two globals from their instruction patterns and checks them by reading the name
    /// table's first entry ("None") and the world's name back.
    /// </summary>
    public (bool Success, string Message) Initialize()
    {
        // Cleared first so that a failed re-initialization leaves the reader not Ready and drops
        // names cached from an earlier table.
        Ready = false;
        _nameCache.Clear();
        // ReadBytes returns null unless every requested byte was read, so a partly unreadable
        // module fails here as a whole.
        var module = ReadBytes(ModuleBase, _moduleSize);
        if (module is null) return Fail("无法读取主模块内存", 0, 0);
        var world = ResolveRipRelative(module, WorldPattern);
        var names = ResolveRipRelative(module, NamesPattern);
        if (world == 0 || names == 0) return Fail("未找到世界或名称表的特征码", world, names);
        _worldGlobal = world;
        // The name pattern resolves to the global that holds the table pointer, so one dereference
        // is needed here.
        _names = ReadPointer(names);
        if (ReadName(0) != "None") return Fail("名称表读回失败", world, names);
        var worldName = BaseName(ReadPointer(world));
        if (string.IsNullOrEmpty(worldName)) return Fail("世界名称读回失败", world, names);
        Ready = true;
        return (true, $"内存布局: 就绪 • 世界 {worldName} • GWorld 0x{world:X} • GNames 0x{names:X}");
    }

    /// <summary>
    /// Writes the diagnostics file beside the assembly, replacing any earlier one, and returns the
    /// reason prefixed for the status line.
    /// </summary>
    private (bool, string) Fail(string reason, ulong world, ulong names)
    {
        try
        {
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(ArkMemory).Assembly.Location)!, "ArkMemoryFinder-diagnostics.txt"),
                $"{DateTime.Now:u}\r\n{reason}\r\nPID {ProcessId}\r\nBase 0x{ModuleBase:X} Size {_moduleSize}\r\nGWorld 0x{world:X}\r\nGNames 0x{names:X}\r\n");
        }
        catch
        {
            // The diagnostics file is a courtesy; the message still says why.
        }
        return (false, "内存布局: " + reason);
    }

    /// <summary>
    /// Returns the address a matched instruction loads: the displacement at offset 3 is relative
    /// to the end of the 7-byte instruction.
    /// </summary>
    private ulong ResolveRipRelative(byte[] module, byte?[] pattern)
    {
        // A linear scan that returns the first match. The address is the module base plus the
        // match offset plus 7 plus the signed displacement: a match at offset 0x1000 with
        // displacement 0x200 gives ModuleBase + 0x1207. No match gives 0.
        for (var i = 0; i + pattern.Length <= module.Length; i++)
        {
            var match = true;
            for (var j = 0; j < pattern.Length && match; j++)
                match = pattern[j] is not { } b || module[i + j] == b;
            if (match)
                return (ulong)((long)ModuleBase + i + 7 + BitConverter.ToInt32(module, i + 3));
        }
        return 0;
    }

    public bool TryGetLocalPlayer(out ulong controller, out Vec3 location)
    {
        location = default;
        return TryGetPawn(out controller, out var pawn) && TryReadLocation(pawn, out location);
    }

    private bool TryGetPawn(out ulong controller, out ulong pawn)
    {
        controller = pawn = 0;
        if (!Ready) return false;
        // A failed read yields 0, and ReadBytes rejects addresses below 0x10000, so a break
        // anywhere in this chain carries through as a zero controller or pawn instead of a stray
        // read.
        var gameInstance = ReadPointer(ReadPointer(_worldGlobal) + Offsets.WorldGameInstance);
        // The pointer at GameInstanceLocalPlayers is dereferenced once more, taking the first
        // entry of the local-player list.
        var localPlayer = ReadPointer(ReadPointer(gameInstance + Offsets.GameInstanceLocalPlayers));
        controller = ReadPointer(localPlayer + Offsets.LocalPlayerController);
        pawn = ReadPointer(controller + Offsets.ControllerPawn);
        return controller != 0 && pawn != 0;
    }

    /// <summary>
    /// Contains with an empty query is true, so a blank query returns the first max actors that
    /// have a readable block.
    /// </summary>
    public List<SearchHit> SearchActors(string query, int max)
        => ReadHits(x => x.ObjectName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || x.ClassName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase), max);

    /// <summary>
    /// FriendlyToPlayer needs a nonzero team equal to the pawn's, so with no pawn this returns
    /// nothing.
    /// </summary>
    public List<SearchHit> FindMyTames(int max) => ReadHits(x => x.FriendlyToPlayer && IsCreature(x.ClassName), max);

    /// <summary>Every loaded creature, wild or tamed, for the next-step advice.</summary>
    public List<SearchHit> ScanCreatures(int max) => ReadHits(x => IsCreature(x.ClassName), max);

    /// <summary>Death caches and corpses of the player's own team.</summary>
    public List<SearchHit> FindDeathMarkers() => ReadHits(x => x.FriendlyToPlayer && x.Notes == DeathNote, 50);

    /// <summary>
    /// ReadHit puts the resource category into DisplayName, which is why Category is taken from
    /// there.
    /// </summary>
    public List<ResourceHit> ScanResources()
        => ReadHits(x => ResourceCategory(x.ClassName) is not null, 20000)
            .Select(x => new ResourceHit { Category = x.DisplayName, Label = x.ObjectName, Position = x.Position }).ToList();

    /// <summary>An actor's current location; false once it has left the world's actor list.</summary>
    public bool TryGetActorLocation(ulong address, out Vec3 location)
    {
        location = default;
        // The whole actor list is re-read on each call, so an actor that was removed or unloaded
        // stops reporting a location.
        return ReadActors().Contains(address) && TryReadLocation(address, out location);
    }

    /// <summary>Live readings of one creature for care advice.</summary>
    public bool TryInspectDino(ulong address, out DinoInspectorSnapshot snapshot)
    {
        snapshot = null!;
        var block = ReadBytes(address, Offsets.ActorBlockSize);
        // The status block is reached through the pointer inside the copied actor block; if either
        // read fails, the method returns false with no snapshot.
        var status = block is null ? null : ReadBytes(Pointer(block, Offsets.CharacterStatus), Offsets.StatusBlockSize);
        if (block is null || status is null) return false;
        snapshot = new DinoInspectorSnapshot
        {
            Species = SpeciesName(BaseName(Pointer(block, Offsets.ObjectClass))),
            Level = StatusLevel(status),
            LiveState = block[Offsets.CharacterDead] != 0 ? "已死亡 " : "存活",
            Sleeping = block[Offsets.DinoSleeping] != 0,
            Health = Stat(status, Offsets.StatusCurrent, Offsets.StatHealth),
            MaxHealth = Stat(status, Offsets.StatusMax, Offsets.StatHealth),
            Food = Stat(status, Offsets.StatusCurrent, Offsets.StatFood),
            MaxFood = Stat(status, Offsets.StatusMax, Offsets.StatFood)
        };
        // A max of zero or less means the reading is not trusted, and the advice code is told
        // through these flags.
        snapshot.HasHealth = snapshot.MaxHealth > 0;
        snapshot.HasFood = snapshot.MaxFood > 0;
        return true;
    }

    public bool TryGetPlayerProgression(out PlayerProgressionSnapshot snapshot)
    {
        snapshot = null!;
        if (!TryGetPawn(out _, out var pawn)) return false;
        var status = ReadBytes(ReadPointer(pawn + Offsets.CharacterStatus), Offsets.StatusBlockSize);
        if (status is null) return false;
        var experience = BitConverter.ToSingle(status, Offsets.StatusExperience);
        var maxExperience = BitConverter.ToSingle(status, Offsets.StatusMaxExperience);
        var replicated = BitConverter.ToSingle(status, Offsets.StatusReplicatedExperience);
        snapshot = new PlayerProgressionSnapshot
        {
            BaseLevel = BitConverter.ToInt32(status, Offsets.StatusBaseLevel),
            ExtraLevel = BitConverter.ToUInt16(status, Offsets.StatusExtraLevel),
            HasExperience = IsReading(experience), ExperiencePoints = experience,
            HasMaxExperience = IsReading(maxExperience), MaxExperiencePoints = maxExperience,
            HasReplicatedExperience = IsReading(replicated), ReplicatedExperiencePoints = replicated
        };
        // The snapshot is filled even when this returns false; a base level of 0 or less is
        // treated as an unreadable player.
        return snapshot.BaseLevel > 0;
    }

    /// <summary>
    /// For example, NaN, positive infinity and -1 all give false, while 0 gives true.
    /// </summary>
    private static bool IsReading(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0;

    private List<SearchHit> ReadHits(Func<SearchHit, bool> keep, int max)
    {
        var hits = new List<SearchHit>();
        if (!Ready) return hits;
        // The player is read once per scan: with no pawn, me stays at the origin and team stays 0,
        // so distances are measured from the origin and nothing counts as friendly.
        TryGetPawn(out _, out var pawn);
        TryReadLocation(pawn, out var me);
        var team = pawn == 0 ? 0 : ReadInt(pawn + Offsets.CharacterTeam);
        foreach (var actor in ReadActors())
        {
            // The player's own pawn is never reported.
            if (actor == pawn) continue;
            var hit = ReadHit(actor, me, team);
            if (hit is not null && keep(hit)) hits.Add(hit);
            // The limit is checked after every actor, and only kept hits count toward it.
            if (hits.Count >= max) break;
        }
        return hits;
    }

    private List<ulong> ReadActors()
    {
        var actors = new List<ulong>();
        if (!Ready) return actors;
        // The actor list has its data pointer at the list address and its count 8 bytes after it.
        var array = ReadPointer(ReadPointer(_worldGlobal) + Offsets.WorldPersistentLevel) + Offsets.LevelActors;
        var count = ReadInt(array + 8);
        // Counts outside 1 to 999,999 are refused, which also keeps count * 8 within int; a count
        // of 3 reads 24 bytes in one call.
        var data = count is > 0 and < 1_000_000 ? ReadBytes(ReadPointer(array), count * 8) : null;
        for (var i = 0; data is not null && i < count; i++)
            if (BitConverter.ToUInt64(data, i * 8) is var actor and not 0) actors.Add(actor);
        return actors;
    }

    private const string DeathNote = "死亡标记";

    private SearchHit? ReadHit(ulong actor, Vec3 me, int team)
    {
        var block = ReadBytes(actor, Offsets.ActorBlockSize);
        if (block is null) return null;
        var className = BaseName(Pointer(block, Offsets.ObjectClass));
        // An unreadable location leaves the position at the origin; the hit is still returned.
        TryReadLocation(actor, out var position);
        // Game units are divided by 100 to give metres.
        var hit = new SearchHit
        {
            Address = actor, ObjectName = NameOf(block), ClassName = className, Position = position,
            DistanceMeters = me.Distance3D(position) / 100.0,
            Direction = $"{ArkMath.Direction(me, position)} {ArkMath.Bearing(me, position):000}°",
            FriendlyToPlayer = team != 0 && BitConverter.ToInt32(block, Offsets.CharacterTeam) == team
        };
        // Creatures are classified first, then resources, then death caches, then dead player
        // pawns, and anything else gets its trimmed class name.
        if (IsCreature(className)) ReadCreature(hit, block);
        else if (ResourceCategory(className) is { } category) hit.DisplayName = category;
        else if (className.Contains("DeathItemCache", StringComparison.OrdinalIgnoreCase))
            (hit.DisplayName, hit.Notes) = ("死亡   物品缓存", DeathNote);
        else if (className.Contains("PlayerPawn", StringComparison.OrdinalIgnoreCase) && block[Offsets.CharacterDead] != 0)
            (hit.DisplayName, hit.Notes) = ("尸体  (玩家)", DeathNote);
        else hit.DisplayName = SpeciesName(className);
        return hit;
    }

    private void ReadCreature(SearchHit hit, byte[] block)
    {
        hit.DisplayName = SpeciesName(hit.ClassName);
        hit.Gender = block[Offsets.DinoFemale] != 0 ? "雌性    " : "雄性  ";
        // A team of 50000 reads as tamed and 49999 as wild.
        hit.TameState = BitConverter.ToInt32(block, Offsets.CharacterTeam) >= TamedTeamMinimum ? "已驯服  " : "野生  ";
        hit.Nickname = ReadFString(block, Offsets.DinoTamedName);
        hit.Sleeping = block[Offsets.DinoSleeping] != 0;
        hit.IsBaby = hit.HasMaturation = block[Offsets.DinoBaby] != 0;
        // The stored age is a fraction: 0.375 gives 37.5, and values outside 0 to 1 clamp to 0 or
        // 100.
        hit.MaturationPercent = hit.IsBaby ? Math.Clamp(BitConverter.ToSingle(block, Offsets.DinoBabyAge) * 100.0, 0, 100) : 0;
        var id1 = BitConverter.ToUInt32(block, Offsets.DinoId1);
        var id2 = BitConverter.ToUInt32(block, Offsets.DinoId2);
        // id1 fills the high 32 bits: id1 = 1 and id2 = 2 give 4294967298. Two zero halves mean no
        // ID.
        hit.DinoId = id1 == 0 && id2 == 0 ? null : ((ulong)id1 << 32 | id2).ToString();
        hit.HasMutationCounters = true;
        hit.MaternalMutations = BitConverter.ToInt32(block, Offsets.DinoMutationsFemale);
        hit.PaternalMutations = BitConverter.ToInt32(block, Offsets.DinoMutationsMale);
        // If the status block cannot be read, the fields set above are kept, and level, condition
        // and points stay at their defaults.
        var status = ReadBytes(Pointer(block, Offsets.CharacterStatus), Offsets.StatusBlockSize);
        if (status is null) return;
        hit.Level = StatusLevel(status);
        var health = Stat(status, Offsets.StatusCurrent, Offsets.StatHealth);
        var maxHealth = Stat(status, Offsets.StatusMax, Offsets.StatHealth);
        var food = Stat(status, Offsets.StatusCurrent, Offsets.StatFood);
        var maxFood = Stat(status, Offsets.StatusMax, Offsets.StatFood);
        hit.HasConditionData = maxHealth > 0;
        // A missing max reads as 100%, so an unreadable stat never triggers an attention reason.
        hit.HealthPercent = maxHealth > 0 ? health / maxHealth * 100.0 : 100.0;
        hit.FoodPercent = maxFood > 0 ? food / maxFood * 100.0 : 100.0;
        // The same thresholds, in the same order, as DinoTamingAdvisor.GetTameCareAdvice; its
        // milder 80% health step is fine for light use, so it needs no attention.
        hit.AttentionReason = hit.HealthPercent <= 25 ? "生命垂危" : hit.FoodPercent <= 15 ? "立即喂食"
            : hit.HealthPercent <= 60 ? "需要恢复" : hit.FoodPercent <= 35 ? "食物偏低" : "";
        hit.NeedsAttention = hit.HasConditionData && hit.AttentionReason.Length > 0;
        hit.HasGeneticPoints = true;
        hit.WildHealthPoints = status[Offsets.StatusPoints + Offsets.StatHealth];
        hit.WildStaminaPoints = status[Offsets.StatusPoints + Offsets.StatStamina];
        hit.WildWeightPoints = status[Offsets.StatusPoints + Offsets.StatWeight];
        hit.WildMeleePoints = status[Offsets.StatusPoints + Offsets.StatMelee];
        hit.LiveStats = $"生命 {health:0}/{maxHealth:0} • 食物 {food:0}/{maxFood:0} • 昏迷 {Stat(status, Offsets.StatusCurrent, Offsets.StatTorpor):0}";
    }

    /// <summary>
    /// Base plus extra levels: 150 and 30 give 180.
    /// </summary>
    private static int StatusLevel(byte[] status)
        => BitConverter.ToInt32(status, Offsets.StatusBaseLevel) + BitConverter.ToUInt16(status, Offsets.StatusExtraLevel);

    private static float Stat(byte[] status, int array, int stat) => BitConverter.ToSingle(status, array + stat * 4);

    private static bool IsCreature(string className)
        => className.Contains("_Character", StringComparison.OrdinalIgnoreCase) && !className.Contains("PlayerPawn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When nothing matches, FirstOrDefault returns the default tuple, whose Category is null.
    /// </summary>
    private static string? ResourceCategory(string className)
        => IsCreature(className) ? null
            : ResourceClasses.FirstOrDefault(x => className.Contains(x.Fragment, StringComparison.OrdinalIgnoreCase)).Category;

    /// <summary>The species part of a class name: "Rex_Character_BP_C" gives "Rex".</summary>
    private static string SpeciesName(string className)
    {
        // The cut must be past index 0: "Wild_Boar_Character_BP_C" gives "Wild Boar", and "Dodo_C"
        // with no "_Character" gives "Dodo".
        var cut = className.IndexOf("_Character", StringComparison.OrdinalIgnoreCase);
        var name = cut > 0 ? className[..cut] : className.EndsWith("_C") ? className[..^2] : className;
        return name.Replace('_', ' ');
    }

    private bool TryReadLocation(ulong actor, out Vec3 location)
    {
        location = default;
        // A root component pointer of 0 makes the address 0x60, which ReadBytes rejects, so an
        // actor without a root component reports no location.
        var bytes = actor == 0 ? null : ReadBytes(ReadPointer(actor + Offsets.ActorRootComponent) + Offsets.SceneRelativeLocation, 12);
        if (bytes is null) return false;
        location = new Vec3(BitConverter.ToSingle(bytes, 0), BitConverter.ToSingle(bytes, 4), BitConverter.ToSingle(bytes, 8));
        return true;
    }

    /// <summary>An object's name without its instance number, as class and world names are used.</summary>
    private string BaseName(ulong obj)
    {
        // Only the 4-byte index is read, so the instance number is ignored.
        var bytes = ReadBytes(obj + Offsets.ObjectName, 4);
        return bytes is null ? "" : ReadName(BitConverter.ToInt32(bytes, 0));
    }

    /// <summary>An object's full name: the name entry plus "_N" when the instance number is N + 1.</summary>
    private string NameOf(byte[] block)
    {
        // A number of 0 adds nothing, and 3 adds "_2".
        var number = BitConverter.ToInt32(block, Offsets.ObjectName + 4);
        return ReadName(BitConverter.ToInt32(block, Offsets.ObjectName)) + (number > 0 ? "_" + (number - 1) : "");
    }

    private string ReadName(int index)
    {
        // Only non-empty names are cached, so an entry that failed to read is tried again on the
        // next call.
        if (_nameCache.TryGetValue(index, out var cached)) return cached;
        if (index < 0 || index >= ReadInt(_names + Offsets.NameTableCount)) return "";
        var chunk = ReadPointer(_names + (ulong)(index / Offsets.NamesPerChunk) * 8);
        var entry = ReadPointer(chunk + (ulong)(index % Offsets.NamesPerChunk) * 8);
        var text = new List<byte>();
        // The entry text is read 16 bytes at a time until a zero byte, stopping at 1024 bytes; a
        // zero entry pointer skips the loop and gives an empty name.
        for (var at = entry + Offsets.NameEntryString; entry != 0 && text.Count < 1024; at += 16)
        {
            var part = ReadBytes(at, 16);
            if (part is null) break;
            var end = Array.IndexOf(part, (byte)0);
            text.AddRange(end < 0 ? part : part.Take(end));
            if (end >= 0) break;
        }
        var name = Encoding.ASCII.GetString(text.ToArray());
        if (name.Length > 0) _nameCache[index] = name;
        return name;
    }

    /// <summary>An engine string: a pointer to UTF-16 text and a count that includes the terminator.</summary>
    private string ReadFString(byte[] block, int offset)
    {
        var count = BitConverter.ToInt32(block, offset + 8);
        // A count of 5 reads 4 characters, or 8 bytes, leaving out the terminator; counts of 0, 1
        // or 512 and above give an empty string.
        var bytes = count is > 1 and < 512 ? ReadBytes(Pointer(block, offset), (count - 1) * 2) : null;
        return bytes is null ? "" : Encoding.Unicode.GetString(bytes);
    }

    /// <summary>
    /// Reads from the already-copied block, not from the process.
    /// </summary>
    private static ulong Pointer(byte[] block, int offset) => BitConverter.ToUInt64(block, offset);

    private ulong ReadPointer(ulong address) => ReadBytes(address, 8) is { } b ? BitConverter.ToUInt64(b, 0) : 0;

    private int ReadInt(ulong address) => ReadBytes(address, 4) is { } b ? BitConverter.ToInt32(b, 0) : 0;

    /// <summary>
    /// Addresses below 0x10000 are refused, so 0 and small offsets from a null pointer never reach
    /// ReadProcessMemory, and a partial read counts as a failure.
    /// </summary>
    private byte[]? ReadBytes(ulong address, int size)
    {
        if (address < 0x10000 || size <= 0) return null;
        var buffer = new byte[size];
        return Kernel32.ReadProcessMemory(_handle, new IntPtr((long)address), buffer, new IntPtr(size), out var read)
            && read.ToInt64() == size ? buffer : null;
    }

    public void Dispose()
    {
        // Ready is cleared before the handle is closed, so later calls return empty results rather
        // than read through a closed handle.
        Ready = false;
        Kernel32.CloseHandle(_handle);
    }
}
