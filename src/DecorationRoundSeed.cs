using System;
using HarmonyLib;

namespace BelteVo {
/// <summary>
/// Seed for the decoration random streams, renewed each map. Online games and
/// replays take the Steam start parameter; local play gets a fresh start value.
/// </summary>
public static class DecorationRoundSeed {
    private static uint localRound;
    public static uint Current { get; private set; } = 37;
    public static void Install(Harmony harmony) {
        harmony.Patch(AccessTools.Method(typeof(Updater), "InitSeed"), null,
            new HarmonyMethod(typeof(DecorationRoundSeed), nameof(ObserveNativeSeed)));
    }
    public static void BeginMap() {
        // Online games and replays share the start seed so all clients and replays place
        // decorations identically.
        if (GameLobby.isOnlineGame || GameLobby.isPlayingAReplay) Current = SteamManager.startParameters.seed;
        else Current = unchecked((uint)Environment.TickCount + (++localRound) * 0x9e3779b9u);
    }
    /// <summary>
    /// Runs after the game's own seed setup, so the game's seed replaces the one from BeginMap.
    /// </summary>
    public static void ObserveNativeSeed(uint seed) { Current = seed; }
    /// <summary>
    /// Integer hash combining a seed with a salt, so separate streams from one map seed do not line
    /// up.
    /// </summary>
    public static int Mix(uint seed, int salt) {
        unchecked {
            int n = (int)seed ^ (salt + (int)0x9e3779b9);
            n = (n ^ (int)((uint)n >> 16)) * 0x7feb352d;
            n = (n ^ (int)((uint)n >> 15)) * (int)0x846ca68b;
            return n ^ (int)((uint)n >> 16);
        }
    }
}
}
