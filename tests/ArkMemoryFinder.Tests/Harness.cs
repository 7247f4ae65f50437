using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using ArkMemoryFinder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArkMemoryFinder.Tests;

internal static class Harness
{
    /// <summary>Where the program's exe, and so its saved data, lies.</summary>
    public static readonly string Folder = Path.GetDirectoryName(typeof(MainForm).Assembly.Location)!;
}

/// <summary>
/// The game stand-in from stubs/, started on a world file that the test writes and rewrites.
/// </summary>
internal sealed class Game : IDisposable
{
    public const string Player = "player pos=0,0,0 team=1000000 level=30 extra=2 xp=500 maxxp=1000 repxp=500";
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"ark-world-{Guid.NewGuid():N}.txt");
    private readonly Process _process;

    public Game(params string[] lines)
    {
        Write(lines);
        var stubs = Harness.Folder;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        _process = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "stubs", "bin", "ShooterGame"), _file) { UseShellExecute = false })!;
        Thread.Sleep(300);
    }

    /// <summary>Replaces the world whole by a rename, then gives the stand-in time to read it again.</summary>
    public void Write(params string[] lines)
    {
        File.WriteAllLines(_file + ".tmp", lines);
        File.Delete(_file);
        File.Move(_file + ".tmp", _file);
        Thread.Sleep(250);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        File.Delete(_file);
    }
}

/// <summary>
/// MainForm as Program runs it, driven through its own private actions; message boxes that an
/// action shows are recorded and closed. It starts without saved data unless it is a restart.
/// </summary>
internal sealed class App : IDisposable
{
    public readonly MainForm Form;
    public readonly List<string> Dialogs = new();
    private readonly System.Windows.Forms.Timer _closer = new() { Interval = 50 };

    public App(bool restart = false)
    {
        if (!restart)
            foreach (var name in new[] { "resource-memory.json", "breeding-data.json", "waypoints.json" })
                File.Delete(Path.Combine(Harness.Folder, name));
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Form = new MainForm();
        Form.Show();
        _closer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(x => x != Form).ToList())
            {
                var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
                Dialogs.Add($"{box.Text}|{text}");
                box.Close();
            }
        };
        _closer.Start();
        Pump(100);
    }

    public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;

    public string Text(string field) => Get<Control>(field).Text;

    /// <summary>Runs a private action of the form and pumps messages until its task ends.</summary>
    public object? Call(string method, params object?[] args)
    {
        var result = typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(Form, args);
        var start = DateTime.UtcNow;
        while (result is Task task && !task.IsCompleted && DateTime.UtcNow - start < TimeSpan.FromSeconds(30)) Pump(20);
        if (result is Task { Exception: { } error }) throw error;
        Pump(50);
        return result;
    }

    public void Pump(int milliseconds)
    {
        var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.UtcNow < end);
    }

    public string Status => Get<ToolStripStatusLabel>("_status").Text;

    /// <summary>Each row's cells, joined with "|".</summary>
    public List<string> Rows(string list) => Get<ListView>(list).Items.Cast<ListViewItem>()
        .Select(x => string.Join("|", x.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();

    /// <summary>Shows the list's tab, as a user would, then selects the rows.</summary>
    public void Select(string list, params int[] rows)
    {
        var view = Get<ListView>(list);
        Control page = view;
        while (page is not TabPage) page = page.Parent;
        Get<TabControl>("_tabs").SelectedTab = (TabPage)page;
        Pump(50);
        foreach (ListViewItem item in view.Items) item.Selected = rows.Contains(item.Index);
        Pump(50);
    }

    public void Dispose()
    {
        _closer.Stop();
        Form.Close();
        Form.Dispose();
        Pump(50);
    }
}
