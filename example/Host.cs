// The host's part, as the mod loader, the engine and the game would do it: builds the stand-in
// world, loads the plug-ins, loads a map (and its Lua), plays scripted input at a fixed step and
// prints what happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// One Host runs one session: spawn points from player commands, each player's last facing and
    /// whether the round has started. World building, plug-in loading and quitting are static and
    /// shared.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// One frame at sixty per second. Run converts seconds to frames with it, so 0.5 s gives
        /// Math.Round(30) = 30 frames.
        /// </summary>
        public const float Step = 1f / 60f;
        public readonly List<string> Output = new List<string>();
        public float Time { get; private set; }
        private bool roundStarted;
        private readonly List<Vec2> spawns = new List<Vec2>();
        /// <summary>
        /// Last horizontal direction per player id, +1 or -1, set by a move with nonzero speed.
        /// UseAbility falls back to +1 for a player that never moved.
        /// </summary>
        private readonly Dictionary<int, Fix> facing = new Dictionary<int, Fix>();

        /// <summary>
        /// Every printed line is also kept in Output, so a caller can read back what was shown.
        /// </summary>
        private void Print(string line) { Output.Add(line); Console.WriteLine(line); }

        /// <summary>The scene the game would have before a map loads.</summary>
        public static void BuildWorld()
        {
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            Camera cam = camera.AddComponent<Camera>();
            cam.orthographic = true; cam.orthographicSize = 20f;
            new GameObject("Updater").AddComponent<Updater>();
            new GameObject("DetPhysics").AddComponent<DetPhysics>();
            new GameObject("GameSessionHandler").AddComponent<GameSessionHandler>();
            SteamManager steam = new GameObject("SteamManager").AddComponent<SteamManager>();
            Prefabs.Build(steam);
            var water = new GameObject("Water") { layer = LayerMask.NameToLayer("Water") };
            water.AddComponent<SpriteRenderer>();
            water.AddComponent<WaterWaves>();
            AudioSource waves = water.AddComponent<AudioSource>();
            // A 441-sample mono clip at 44100 Hz lasts 0.01 s and is looped as the water ambience.
            waves.clip = AudioClip.Create("water ambience", 441, 1, 44100, false);
            waves.loop = true; waves.Play();
            new GameObject("Background").AddComponent<SpriteRenderer>();
            new GameObject("Reflection").AddComponent<Camera>().gameObject.AddComponent<reflectiveCamera>();
            AudioManager audio = new GameObject("AudioManager").AddComponent<AudioManager>();
            // Records every object present now, active or not, as the fixed world. This must come
            // after all objects above are created, because ClearLevel spares only objects in this
            // set.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) world.Add(t.gameObject);
            // The splash sound plays through the same looping waves source.
            audio.sounds = new[] { new Sound { name = "waterSplash", clip = AudioClip.Create("water splash", 441, 1, 44100, false), source = waves, volume = 1f } };
        }

        /// <summary>Clears the level before another map: its platforms, players and spawned objects go.</summary>
        public static void ClearLevel()
        {
            // The round is ended first, when a session exists, before any objects are destroyed.
            if (GameSessionHandler.instance != null) GameSessionHandler.instance.EndRound();
            // Only root objects are destroyed, and their children go with them. World objects and
            // roots named BepInEx_Manager... are kept.
            foreach (Transform root in UnityEngine.Object.FindObjectsOfType<Transform>(true))
                if (root != null && root.parent == null && !world.Contains(root.gameObject) && !root.gameObject.name.StartsWith("BepInEx_Manager"))
                    UnityEngine.Object.Destroy(root.gameObject);
            // The player list is emptied as well, so the next map starts with no players
            // registered.
            PlayerHandler.Get().PlayerList().Clear();
        }
        /// <summary>
        /// Filled once by BuildWorld and only read afterwards.
        /// </summary>
        private static readonly HashSet<GameObject> world = new HashSet<GameObject>();

        /// <summary>Loads the plug-ins as the mod loader would: the map loader first, then this one.</summary>
        public static void LoadPlugins(bool withMapLoader)
        {
            if (withMapLoader) LoadMapLoader();
            // A failure in the plug-in's load is printed rather than thrown. The patch count that
            // follows shows how far loading got, and Program exits with 1 when it is zero.
            try { Chainloader.Load(typeof(BelteVo.MelvolinPlugin)); }
            catch (Exception e) { Console.WriteLine("Plug-in failed to load: " + e.GetBaseException().Message); }
            Console.WriteLine("Harmony patches of " + BelteVo.MelvolinPlugin.Guid + ": " + PatchedMethods().Count);
        }
        // Kept apart so the map loader's assembly is only loaded when it is asked for.
        private static void LoadMapLoader() { Chainloader.Load(typeof(MapMaker.Plugin)); }

        /// <summary>The engine quits: every object is destroyed, the plug-ins' OnDestroy runs.</summary>
        public static void Quit()
        {
            // The count printed after clearing shows whether the plug-in's patches were removed
            // when it was destroyed.
            StandIn.Clear();
            Console.WriteLine("Harmony patches of " + BelteVo.MelvolinPlugin.Guid + " after quitting: " + PatchedMethods().Count);
        }

        /// <summary>Every method patched under the plug-in's id.</summary>
        public static List<System.Reflection.MethodBase> PatchedMethods()
        {
            // Harmony lists every patched method in the process. Only methods with a patch owned
            // by the plug-in's Guid are kept, so patches under other ids are not counted.
            return Harmony.GetAllPatchedMethods().Where(m =>
            {
                Patches p = Harmony.GetPatchInfo(m);
                return p != null && p.Owners.Contains(BelteVo.MelvolinPlugin.Guid);
            }).ToList();
        }

        /// <summary>Loads a map file, and the Lua file beside it when there is one.</summary>
        public void LoadMap(string path)
        {
            // MiniJSON gives null for unparsable text, which is caught below. A top-level array or
            // scalar fails this cast instead.
            var map = (Dictionary<string, object>)MiniJSON.Json.Deserialize(File.ReadAllText(path));
            if (map == null) throw new InvalidDataException("The map is not valid JSON: " + path);
            LoadMap(map);
            // The Lua file is the map path with its extension swapped, so maps/a.json pairs with
            // maps/a.lua. It runs after the platforms are spawned.
            string lua = Path.ChangeExtension(path, ".lua");
            if (File.Exists(lua)) RunLua(File.ReadAllText(lua));
        }
        public void LoadMap(Dictionary<string, object> map)
        {
            // Load errors are printed rather than thrown, so the input script and the scene print
            // still run.
            try { MapMaker.Plugin.SpawnPlatformsFromMap(map); }
            catch (Exception e) { Print("Map failed to load: " + e.Message); }
        }
        public void RunLua(string code)
        {
            // Interpreter errors print MoonSharp's decorated message, which includes the script
            // position. Any other exception prints only its message.
            try { MapMaker.Lua_stuff.LuaMain.SetUpScriptFuncsons().DoString(code); }
            catch (MoonSharp.Interpreter.InterpreterException e) { Print("Lua error: " + e.DecoratedMessage); }
            catch (Exception e) { Print("Lua error: " + e.Message); }
        }

        /// <summary>One frame: the game's simulation tick, then the engine's frame.</summary>
        public void Frame()
        {
            // The first frame starts the round if no command did, so spawns must be added by
            // player commands before any frame runs.
            if (!roundStarted) StartRound();
            // The simulation advances by an exact fixed-point 1/60, and the engine frame by the
            // float Step. After 60 frames Time is about 1.00.
            Updater.TickSimulation((Fix)(1.0 / 60.0));
            StandIn.Frame(Step);
            Time += Step;
        }
        /// <summary>
        /// Rounds to whole frames: 0.01 s gives 1 frame and 0.008 s gives 0.
        /// </summary>
        public void Run(float seconds) { for (int i = 0, n = (int)Math.Round(seconds / Step); i < n; i++) Frame(); }

        private void StartRound()
        {
            // The flag is set first, and both Frame and Command call this only while it is false,
            // so it runs once per Host.
            roundStarted = true;
            GameSessionHandler session = GameSessionHandler.instance;
            session.SpawnPoints = spawns;
            session.SpawnPlayers();
        }

        public Player Player(int id) { return PlayerHandler.Get().GetPlayer(id); }

        /// <summary>Plays one command of the input script.</summary>
        public void Command(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are ignored.
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            int id = 1;
            // A prefix such as p2 selects the player and is dropped, so "p2 move -1 0.5" moves
            // player 2. Without a prefix, player 1 acts. int.Parse throws on a prefix like p2x.
            if (words[0].Length > 1 && words[0][0] == 'p' && char.IsDigit(words[0][1])) { id = int.Parse(words[0].Substring(1)); words = words.Skip(1).ToArray(); }
            // Numbers use the invariant culture, so decimals take a dot. A missing or malformed
            // argument throws here.
            float Number(int i) { return float.Parse(words[i], CultureInfo.InvariantCulture); }
            // Every command other than player starts the round first, so all player lines must
            // come before the other commands.
            if (words[0] != "player" && !roundStarted) StartRound();
            switch (words[0])
            {
                case "player":
                    // The player id is the spawn count, so ids run 1, 2, 3 in the order of the
                    // player lines.
                    spawns.Add(new Vec2((Fix)Number(1), (Fix)Number(2)));
                    PlayerHandler.Get().PlayerList().Add(new Player { Id = spawns.Count });
                    return;
                case "move":
                    // A zero speed keeps the old facing. The input is held for the whole duration
                    // and then cleared.
                    if (Number(1) != 0) facing[id] = Number(1) > 0 ? Fix.One : -Fix.One;
                    Player(id).Input = new Vec2((Fix)Number(1), Fix.Zero);
                    Run(Number(2));
                    Player(id).Input = Vec2.zero;
                    break;
                case "wait": Run(Number(1)); break;
                // Jump and key each run a single frame.
                case "jump": Player(id).Slime.JumpRequested = true; Frame(); break;
                case "key": StandIn.KeysDown.Add(words[1]); Frame(); break;
                case "throw":
                    MachoThrow2 thrower = Player(id).Slime.GetComponent<MachoThrow2>();
                    // The throw steps are run one frame apart. The aim (0.6, 0.8) is a unit vector
                    // up and to the right.
                    thrower.OnEnterAbility(); thrower.SpawnBoulder(); Frame();
                    thrower.Fire(new Vec2((Fix)0.6, (Fix)0.8)); Frame();
                    break;
                case "ability":
                    // The name may span several words and be quoted, so ability "Tesla coil" gives
                    // Tesla coil.
                    string name = string.Join(" ", words.Skip(1)).Trim('"');
                    // An unknown name is printed and returns before the frame and the status
                    // lines.
                    if (!UseAbility(id, name)) { Print("Unknown ability: " + name); return; }
                    Frame();
                    break;
                default: Print("Unknown command: " + line); return;
            }
            // After each handled command, the status of every player is printed.
            foreach (Player p in PlayerHandler.Get().PlayerList()) Print(Status(p));
        }

        /// <summary>Player id uses the game's ability once, from where it stands, facing the way it last moved.</summary>
        private bool UseAbility(int id, string name)
        {
            SlimeController slime = Player(id).Slime;
            PlayerBody body = slime.GetComponent<PlayerBody>();
            // Ahead is the unit x vector in the last facing direction, (1, 0) when there is none.
            Vec2 at = body.position, ahead = new Vec2(facing.TryGetValue(id, out Fix x) ? x : Fix.One, Fix.Zero);
            switch (name)
            {
                // The spike is placed at the feet, one radius below the body along its up, then
                // 1.5 units ahead.
                case "Spike": FixTransform.InstantiateFixed(Prefabs.Spike, at - body.up * slime.playerPhysics.radius + ahead * (Fix)1.5); break;
                // Drill and Platform reuse an existing component, so repeating them only sets its
                // playerId again.
                case "Drill": (slime.GetComponent<Drill>() ?? slime.gameObject.AddComponent<Drill>()).playerId = id; break;
                case "Tesla coil":
                    // Two nodes are placed 4 units apart, with the lightning at their midpoint 2
                    // units ahead.
                    FixTransform.InstantiateFixed(Prefabs.SparkNode, at);
                    FixTransform.InstantiateFixed(Prefabs.SparkNode, at + ahead * (Fix)4L);
                    FixTransform.InstantiateFixed(Prefabs.Lightning, at + ahead * (Fix)2L);
                    break;
                case "Gust": case "Push":
                    Shockwave wave = FixTransform.InstantiateFixed(name == "Gust" ? Prefabs.Gust : Prefabs.Push, at);
                    wave.ActivateShockWave();
                    // The shockwave is activated once, then its object is destroyed.
                    UnityEngine.Object.Destroy(wave.gameObject);
                    break;
                case "Meteor": slime.gameObject.AddComponent<MeteorSmash>().Smash(); break;
                case "Platform": (slime.GetComponent<ControlPlatform>() ?? slime.gameObject.AddComponent<ControlPlatform>()).playerId = id; break;
                // The hook spawns one unit ahead with a velocity of 60 units per second in the
                // facing direction.
                case "Grappling hook": FixTransform.InstantiateFixed(Prefabs.Hook, at + ahead).GetComponent<BoplBody>().velocity = ahead * (Fix)60L; break;
                default: return false;
            }
            return true;
        }

        public string Status(Player p)
        {
            SlimeController slime = p.Slime;
            PlayerBody body = slime.GetComponent<PlayerBody>();
            PlayerPhysics physics = slime.playerPhysics;
            PlayerCollision collision = slime.GetComponent<PlayerCollision>();
            StickyRoundedRectangle ground = physics.getAttachedGround();
            // Time prints with two decimals. Grounded shows groundedSpeed, on shows the ground
            // object's name or air, and a dead player shows its cause.
            return string.Format(CultureInfo.InvariantCulture, "t={0:0.00} p{1} pos={2} vel={3} grounded={4} on={5} {6}",
                Time, p.Id, body.position, body.Velocity, physics.groundedSpeed, ground == null ? "air" : ground.gameObject.name,
                collision.Dead ? "dead:" + collision.Cause : "alive");
        }

        /// <summary>One line per live platform, then one per other live object with a FixTransform.</summary>
        public void PrintScene()
        {
            foreach (StickyRoundedRectangle platform in UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>())
            {
                DPhysicsRoundedRect shape = platform.DPhysicsShape();
                Vec2 e = shape.CalcExtents();
                // Size doubles each half extent plus the radius, so extents (3, 0.5) with radius 1
                // print 8x3.
                Print(string.Format(CultureInfo.InvariantCulture, "platform {0} pos={1} size={2:0.###}x{3:0.###} radius={4} rotation={5} [{6}]",
                    platform.gameObject.name, platform.GetGroundBody().position, 2 * (double)(e.x + shape.radius), 2 * (double)(e.y + shape.radius), shape.radius, platform.GetGroundBody().rotation,
                    string.Join(", ", platform.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name))));
            }
            // Platforms and players are left out of the object lines, and Transform is left out of
            // every component list.
            foreach (FixTransform fix in UnityEngine.Object.FindObjectsOfType<FixTransform>())
                if (fix.GetComponent<StickyRoundedRectangle>() == null && fix.GetComponent<PlayerBody>() == null)
                    Print("object " + fix.gameObject.name + " pos=" + fix.position + " [" + string.Join(", ", fix.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name)) + "]");
        }
    }
}
