/*
 * Stand-in for the game process (ShooterGame) that ArkMemoryFinder reads. It is not the game: it
 * lays out in its own memory, in the layout ArkMemory's Offsets table describes, what a plain world
 * file describes, and re-reads the file whenever it changes. Objects keep their addresses across
 * reloads (matched by kind and id), and objects whose line is gone leave the actor list.
 *
 * Usage: ShooterGame WORLD_FILE
 * World file, one object a line, "#" starts a comment:
 *   map NAME
 *   player pos=X,Y,Z team=N level=N extra=N xp=F maxxp=F repxp=F
 *   dino id=ID class=Rex_Character_BP_C pos=X,Y,Z team=N level=N female=0|1 name=TEXT
 *        health=CUR/MAX food=CUR/MAX torpor=F sleeping=0|1 baby=AGE dinoid=A,B
 *        points=HEALTH,STAMINA,WEIGHT,MELEE mutations=MATERNAL,PATERNAL dead=0|1
 *   res id=ID class=Metal_Node_C pos=X,Y,Z
 *   death id=ID pos=X,Y,Z        (a death cache of the player's team)
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/prctl.h>
#include <sys/stat.h>
#include <unistd.h>

/* The engine globals that ArkMemory finds through the instruction patterns below. */
void *GWorld;
void *GNames;

/* The instructions that load the two globals, in a note section so that they lie in the
 * executable's first page, the part of the main module that Mono reports. */
__asm__(".section .note.arkpatterns,\"a\",%note\n"
        ".byte 0x48,0x8B,0x1D\n.long GWorld - . - 4\n.byte 0x48,0x85,0xDB,0x74,0x10\n"
        ".byte 0x48,0x8B,0x05\n.long GNames - . - 4\n.byte 0x48,0x85,0xC0,0x75,0x08,0xB9,0x01,0x00,0x00,0x00\n"
        ".previous\n");

#define OBJECT_CLASS 0x10
#define OBJECT_NAME 0x18
#define WORLD_LEVEL 0x30
#define WORLD_GAME_INSTANCE 0x38
#define LEVEL_ACTORS 0x80
#define GAME_INSTANCE_PLAYERS 0x38
#define LOCAL_PLAYER_CONTROLLER 0x30
#define CONTROLLER_PAWN 0x40
#define ACTOR_ROOT 0x50
#define SCENE_LOCATION 0x60
#define CHARACTER_TEAM 0x58
#define CHARACTER_STATUS 0x68
#define CHARACTER_DEAD 0x70
#define DINO_NAME 0x78
#define DINO_ID1 0x88
#define DINO_ID2 0x8C
#define DINO_FEMALE 0x90
#define DINO_SLEEPING 0x91
#define DINO_BABY 0x92
#define DINO_BABY_AGE 0x94
#define DINO_MUTATIONS_FEMALE 0x98
#define DINO_MUTATIONS_MALE 0x9C
#define STATUS_CURRENT 0x100
#define STATUS_MAX 0x140
#define STATUS_POINTS 0x180
#define STATUS_BASE_LEVEL 0x190
#define STATUS_EXTRA_LEVEL 0x194
#define STATUS_XP 0x198
#define STATUS_MAX_XP 0x19C
#define STATUS_REP_XP 0x1A0
#define NAME_COUNT 0x400
#define NAMES_PER_CHUNK 16384

#define PUT(block, offset, type, value) (*(type *)((char *)(block) + (offset)) = (value))

static char **name_text;
static int name_count;

static void *block(size_t size)
{
    void *p = calloc(1, size);
    if (!p) { perror("calloc"); exit(1); }
    return p;
}

/* Returns the name-table index of text, adding an entry the first time. */
static int intern(const char *text)
{
    for (int i = 0; i < name_count; i++)
        if (strcmp(name_text[i], text) == 0) return i;
    void **chunk = ((void ***)GNames)[name_count / NAMES_PER_CHUNK];
    if (!chunk) chunk = ((void ***)GNames)[name_count / NAMES_PER_CHUNK] = block(NAMES_PER_CHUNK * sizeof(void *));
    char *entry = block(0x10 + strlen(text) + 1);
    PUT(entry, 8, int32_t, name_count);
    strcpy(entry + 0x10, text);
    name_text = realloc(name_text, (name_count + 1) * sizeof(char *));
    name_text[name_count] = entry + 0x10;
    chunk[name_count % NAMES_PER_CHUNK] = entry;
    PUT(GNames, NAME_COUNT, int32_t, ++name_count);
    return name_count - 1;
}

static void *class_object(const char *name)
{
    static void *classes[256];
    static int count;
    int index = intern(name);
    for (int i = 0; i < count; i++)
        if (*(int32_t *)((char *)classes[i] + OBJECT_NAME) == index) return classes[i];
    void *cls = block(0x40);
    PUT(cls, OBJECT_NAME, int32_t, index);
    return count < 256 ? (classes[count++] = cls) : cls;
}

struct object { char key[128]; void *actor; int seen; };
static struct object *objects;
static int object_count;
static void *world, *level, *pawn;

static int instance; /* numbers object names, as the engine's "_N" suffix */

static void *actor_for(const char *key)
{
    for (int i = 0; i < object_count; i++)
        if (strcmp(objects[i].key, key) == 0) { objects[i].seen = 1; return objects[i].actor; }
    objects = realloc(objects, (object_count + 1) * sizeof *objects);
    struct object *o = &objects[object_count++];
    snprintf(o->key, sizeof o->key, "%s", key);
    o->seen = 1;
    o->actor = block(0x100);
    PUT(o->actor, ACTOR_ROOT, void *, block(0x80));
    PUT(o->actor, CHARACTER_STATUS, void *, block(0x200));
    PUT(o->actor, OBJECT_NAME + 4, int32_t, ++instance);
    return o->actor;
}

static void set_text(void *actor, const char *text)
{
    size_t n = strlen(text);
    uint16_t *wide = block((n + 1) * 2);
    for (size_t i = 0; i < n; i++) wide[i] = (unsigned char)text[i];
    PUT(actor, DINO_NAME + 8, int32_t, n ? (int32_t)n + 1 : 0);
    PUT(actor, DINO_NAME, void *, wide);
}

/* Applies one "key=value" setting to an actor. */
static void apply(void *actor, const char *key, const char *value)
{
    char *status = *(char **)((char *)actor + CHARACTER_STATUS);
    char *root = *(char **)((char *)actor + ACTOR_ROOT);
    float a = 0, b = 0, c = 0, d = 0;
    if (!strcmp(key, "class")) {
        PUT(actor, OBJECT_CLASS, void *, class_object(value));
        PUT(actor, OBJECT_NAME, int32_t, intern(value));
    } else if (!strcmp(key, "pos") && sscanf(value, "%f,%f,%f", &a, &b, &c) == 3) {
        PUT(root, SCENE_LOCATION, float, a); PUT(root, SCENE_LOCATION + 4, float, b); PUT(root, SCENE_LOCATION + 8, float, c);
    } else if (!strcmp(key, "team")) PUT(actor, CHARACTER_TEAM, int32_t, atoi(value));
    else if (!strcmp(key, "level")) PUT(status, STATUS_BASE_LEVEL, int32_t, atoi(value));
    else if (!strcmp(key, "extra")) PUT(status, STATUS_EXTRA_LEVEL, uint16_t, (uint16_t)atoi(value));
    else if (!strcmp(key, "xp")) PUT(status, STATUS_XP, float, (float)atof(value));
    else if (!strcmp(key, "maxxp")) PUT(status, STATUS_MAX_XP, float, (float)atof(value));
    else if (!strcmp(key, "repxp")) PUT(status, STATUS_REP_XP, float, (float)atof(value));
    else if (!strcmp(key, "female")) PUT(actor, DINO_FEMALE, uint8_t, (uint8_t)atoi(value));
    else if (!strcmp(key, "sleeping")) PUT(actor, DINO_SLEEPING, uint8_t, (uint8_t)atoi(value));
    else if (!strcmp(key, "dead")) PUT(actor, CHARACTER_DEAD, uint8_t, (uint8_t)atoi(value));
    else if (!strcmp(key, "baby")) { PUT(actor, DINO_BABY, uint8_t, 1); PUT(actor, DINO_BABY_AGE, float, (float)atof(value)); }
    else if (!strcmp(key, "name")) set_text(actor, value);
    else if (!strcmp(key, "health") && sscanf(value, "%f/%f", &a, &b) == 2) { PUT(status, STATUS_CURRENT, float, a); PUT(status, STATUS_MAX, float, b); }
    else if (!strcmp(key, "food") && sscanf(value, "%f/%f", &a, &b) == 2) { PUT(status, STATUS_CURRENT + 16, float, a); PUT(status, STATUS_MAX + 16, float, b); }
    else if (!strcmp(key, "torpor")) PUT(status, STATUS_CURRENT + 8, float, (float)atof(value));
    else if (!strcmp(key, "dinoid") && sscanf(value, "%f,%f", &a, &b) == 2) {
        unsigned long x = 0, y = 0;
        sscanf(value, "%lu,%lu", &x, &y);
        PUT(actor, DINO_ID1, uint32_t, (uint32_t)x); PUT(actor, DINO_ID2, uint32_t, (uint32_t)y);
    } else if (!strcmp(key, "points") && sscanf(value, "%f,%f,%f,%f", &a, &b, &c, &d) == 4) {
        PUT(status, STATUS_POINTS + 0, uint8_t, (uint8_t)a); PUT(status, STATUS_POINTS + 1, uint8_t, (uint8_t)b);
        PUT(status, STATUS_POINTS + 7, uint8_t, (uint8_t)c); PUT(status, STATUS_POINTS + 8, uint8_t, (uint8_t)d);
    } else if (!strcmp(key, "mutations") && sscanf(value, "%f,%f", &a, &b) == 2) {
        PUT(actor, DINO_MUTATIONS_FEMALE, int32_t, (int32_t)a); PUT(actor, DINO_MUTATIONS_MALE, int32_t, (int32_t)b);
    }
}

static void load(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) return;
    for (int i = 0; i < object_count; i++) objects[i].seen = 0;
    void *deaths[256];
    int death_count = 0;
    char line[1024];
    while (fgets(line, sizeof line, f)) {
        char *save = NULL, *kind = strtok_r(line, " \t\r\n", &save);
        if (!kind || kind[0] == '#') continue;
        if (!strcmp(kind, "map")) {
            char *name = strtok_r(NULL, " \t\r\n", &save);
            if (name) PUT(world, OBJECT_NAME, int32_t, intern(name));
            continue;
        }
        char *rest = save, key[128];
        char *id = strstr(rest ? rest : "", "id=");
        snprintf(key, sizeof key, "%s %.*s", kind, id ? (int)strcspn(id + 3, " \t\r\n") : 0, id ? id + 3 : "");
        void *actor = !strcmp(kind, "player") ? pawn : actor_for(key);
        if (actor == pawn) for (int i = 0; i < object_count; i++) if (objects[i].actor == pawn) objects[i].seen = 1;
        if (!strcmp(kind, "death")) {
            apply(actor, "class", "DeathItemCache_PlayerDeath_C");
            if (death_count < 256) deaths[death_count++] = actor;
        }
        for (char *token; (token = strtok_r(NULL, " \t\r\n", &save));) {
            char *eq = strchr(token, '=');
            if (eq) { *eq = 0; apply(actor, token, eq + 1); }
        }
    }
    fclose(f);
    for (int i = 0; i < death_count; i++) PUT(deaths[i], CHARACTER_TEAM, int32_t, *(int32_t *)((char *)pawn + CHARACTER_TEAM));
    /* A new array is published whole, so a reader never sees it half written. */
    void **actors = block((object_count + 1) * sizeof(void *));
    int count = 0;
    for (int i = 0; i < object_count; i++)
        if (objects[i].seen) actors[count++] = objects[i].actor;
    PUT(level, LEVEL_ACTORS, void *, actors);
    PUT(level, LEVEL_ACTORS + 8, int32_t, count);
    PUT(level, LEVEL_ACTORS + 12, int32_t, count);
}

int main(int argc, char **argv)
{
    if (argc != 2) { fprintf(stderr, "usage: %s WORLD_FILE\n", argv[0]); return 2; }
#ifdef PR_SET_PTRACER
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0); /* let a reader that is not our parent in */
#endif
    GNames = block(NAME_COUNT + 8);
    intern("None");
    world = block(0x40);
    level = block(0x100);
    void *game_instance = block(0x80), *local_player = block(0x40), *controller = block(0x80);
    void **players = block(sizeof(void *));
    pawn = actor_for("player");
    apply(pawn, "class", "PlayerPawnTest_Male_C");
    players[0] = local_player;
    PUT(game_instance, GAME_INSTANCE_PLAYERS, void *, players);
    PUT(game_instance, GAME_INSTANCE_PLAYERS + 8, int32_t, 1);
    PUT(local_player, LOCAL_PLAYER_CONTROLLER, void *, controller);
    PUT(controller, CONTROLLER_PAWN, void *, pawn);
    PUT(world, WORLD_LEVEL, void *, level);
    PUT(world, WORLD_GAME_INSTANCE, void *, game_instance);
    PUT(world, OBJECT_NAME, int32_t, intern("TheIsland"));
    struct timespec last = { 0, 0 };
    load(argv[1]);
    GWorld = world;
    for (;;) {
        struct stat st;
        if (stat(argv[1], &st) == 0 && (st.st_mtim.tv_sec != last.tv_sec || st.st_mtim.tv_nsec != last.tv_nsec)) {
            last = st.st_mtim;
            load(argv[1]);
        }
        usleep(50000);
    }
}
