// Stand-in for the game's core: the simulation tick (Updater), session, players' registry, time,
// lobby, constants, scene bounds, Steam and audio managers. Plain behaviour only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>A component the simulation tick updates.</summary>
public abstract class MonoUpdatable : MonoBehaviour
{
    public bool IsDestroyed { get; set; }
    public int HierarchyNumber;
    public virtual void Init() { }
    public virtual void UpdateSim(Fix SimDeltaTime) { }
    public virtual bool IsEnabled() { return !IsDestroyed && isActiveAndEnabled; }
    private void OnDestroy() { IsDestroyed = true; }
}

public interface IPlayerIdHolder { int GetPlayerId(); }

public class Updater : MonoBehaviour
{
    private static readonly List<MonoUpdatable> updatables = new List<MonoUpdatable>();
    private static readonly List<MonoUpdatable> fresh = new List<MonoUpdatable>();
    private static readonly List<UnityEngine.Object> doomed = new List<UnityEngine.Object>();
    private static System.Random random = new System.Random(1);
    public static Fix SimTimeSinceLevelLoaded { get; private set; }

    public static void RegisterUpdatable(MonoUpdatable updatable) { if (!updatables.Contains(updatable)) { updatables.Add(updatable); fresh.Add(updatable); } }

    /// <summary>Destroys the object at the end of the current tick (at once outside a tick).</summary>
    public static void DestroyFix(UnityEngine.Object o)
    {
        if (o == null) return;
        if (ticking) doomed.Add(o); else Destroy(o);
    }

    public static int RandomInt(int min, int max) { return random.Next(min, max); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitSeed(uint seed) { random = new System.Random((int)seed); }

    private static bool ticking;

    /// <summary>One simulation step: new updatables are initialised, every enabled one is updated in
    /// hierarchy order, the physics world steps, then deferred destructions run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        ticking = true;
        try
        {
            while (fresh.Count > 0)
            {
                MonoUpdatable u = fresh[0]; fresh.RemoveAt(0);
                if (u != null) u.Init();
            }
            updatables.RemoveAll(u => u == null);
            foreach (MonoUpdatable u in updatables.OrderBy(u => u.HierarchyNumber).ToArray())
                if (u != null && u.IsEnabled()) u.UpdateSim(deltaTime);
            DetPhysics physics = DetPhysics.Get();
            if (physics != null) physics.Simulate(deltaTime);
            SimTimeSinceLevelLoaded += deltaTime;
        }
        finally
        {
            ticking = false;
            foreach (UnityEngine.Object o in doomed.ToArray()) if (o != null) Destroy(o);
            doomed.Clear();
        }
    }
}

public class GameSessionHandler : MonoBehaviour
{
    public static GameSessionHandler instance;
    public static bool GameIsPaused;
    private static bool ended = true;
    private bool gameInProgress;
    public Fix TimeBeforeSuddenDeath = (Fix)120L;
    /// <summary>Where players spawn when the round starts (the host fills it from its script).</summary>
    public List<Vec2> SpawnPoints = new List<Vec2>();
    /// <summary>The round's seed, handed to the simulation when the round starts.</summary>
    public uint RoundSeed = 1;

    private void Awake() { instance = this; }
    public static bool HasGameEnded() { return ended; }

    /// <summary>Starts the round: each player in the lobby spawns at its spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayers()
    {
        Updater.InitSeed(RoundSeed);
        List<Player> players = PlayerHandler.Get().PlayerList();
        for (int i = 0; i < players.Count && i < SpawnPoints.Count; i++) PlayerHandler.Get().SpawnPlayer(players[i], SpawnPoints[i]);
        gameInProgress = true; ended = false;
    }

    /// <summary>Ends the round: the game is no longer in progress.</summary>
    public void EndRound() { gameInProgress = false; ended = true; }
}

public class Player
{
    public int Id;
    public Fix Scale = Fix.One;
    public List<GameObject> Abilities = new List<GameObject>();
    public List<Sprite> AbilityIcons = new List<Sprite>();
    public Vec2 Input;
    public SlimeController Slime;
    public Vec2 InputVector() { return Input; }
}

public class PlayerHandler
{
    private static readonly PlayerHandler handler = new PlayerHandler();
    private readonly List<Player> players = new List<Player>();
    public static PlayerHandler Get() { return handler; }
    public Player GetPlayer(int id) { return players.FirstOrDefault(p => p.Id == id); }
    public List<Player> PlayerList() { return players; }

    /// <summary>Builds a player's object at a position, as the game does at round start.</summary>
    public SlimeController SpawnPlayer(Player player, Vec2 position)
    {
        var o = new GameObject("Player " + player.Id);
        o.AddComponent<FixTransform>();
        o.AddComponent<SpriteRenderer>().sortingLayerName = "Player";
        o.AddComponent<PlayerBody>();
        PlayerPhysics physics = o.AddComponent<PlayerPhysics>();
        o.AddComponent<PlayerCollision>();
        o.AddComponent<MachoThrow2>().playerId = player.Id;
        SlimeController slime = o.AddComponent<SlimeController>();
        slime.Spawn(player, physics, position);
        player.Slime = slime;
        return slime;
    }
}

public static class GameTime
{
    public static Fix PlayerTimeScale = Fix.One;
    public static Fix FixedTimeStep = (Fix)(1.0 / 60.0);
    public static bool IsTimeStopped() { return false; }
    public static bool IsTimeStoppedFor(int playerId) { return false; }
    public static Fix FixedDeltaTime(int playerId, Fix dt) { return dt * PlayerTimeScale; }
    public static Fix FixedDeltaTime(IPlayerIdHolder holder, Fix dt) { return dt * PlayerTimeScale; }
}

public static class GameLobby
{
    public static bool isOnlineGame;
    public static bool isPlayingAReplay;
}

public static class Constants
{
    public const int ENVIRONMENTAL_PLAYER_ID = 256;
    public static Fix WATER_HEIGHT = (Fix)(-30L);
}

public static class SceneBounds
{
    public static Fix BlastZone_XMin = (Fix)(-97L), BlastZone_XMax = (Fix)97L, BlastZone_YMax = (Fix)60L;
    public static Fix WaterHeight { [MethodImpl(MethodImplOptions.NoInlining)] get { return Constants.WATER_HEIGHT; } }
}

public struct StartParameters { public uint seed; }

public struct NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
}

public class NamedSpriteList { public List<NamedSprite> sprites = new List<NamedSprite>(); }

public class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static StartParameters startParameters;
    public NamedSpriteList abilityIcons = new NamedSpriteList();
    private NamedSpriteList abilityIconsFull;
    private void Awake() { instance = this; abilityIconsFull = abilityIcons; }
}

public struct Sound
{
    public string name;
    public AudioClip clip;
    public AudioSource source;
    public float volume;
}

public class AudioManager : MonoBehaviour
{
    private static AudioManager instance;
    public Sound[] sounds = new Sound[0];
    public float sfxVolume = 1f, originalMasterVolume = 1f;
    /// <summary>Names asked for through Play, so a run can see what the game would have played.</summary>
    public readonly List<string> Played = new List<string>();
    private void Awake() { instance = this; }
    public static AudioManager Get() { return instance; }
    public void Play(string soundName)
    {
        Played.Add(soundName);
        foreach (Sound s in sounds) if (s.name == soundName && s.source != null) s.source.Play();
    }
}

public class WaterWaves : MonoBehaviour { }
public class reflectiveCamera : MonoBehaviour { }
