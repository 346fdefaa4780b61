/*
 * Holds the serializable data a map is built from: per-player ability loadouts with three slots, a
 * fixed catalog of abilities keyed by string, timed event specs, per-body physics rules, and the
 * clock that schedules an event's firings. An EventClock is built from one EventSpec and keeps a
 * reference to it, so later edits to Enabled, Count or Interval change its answers. The caller
 * polls Due with the current time and must call Consume after each firing. Without Consume, Due
 * stays true on every poll.
 */
using System;
using System.Linq;

namespace MelvolinMapData
{
    [Serializable] public sealed class PlayerLoadoutSpec
    {
        public int Player = 1;
        public bool Enabled = true;
        // Every slot defaults to the sentinel that keeps the current ability.
        public string Slot1 = AbilityCatalog.Keep, Slot2 = AbilityCatalog.Keep, Slot3 = AbilityCatalog.Keep;
        /// <summary>
        /// Slot 0 maps to Slot1 and 1 to Slot2; every other index, including negatives and values
        /// above 2, falls through to Slot3.
        /// </summary>
        public string Get(int slot) { return slot == 0 ? Slot1 : slot == 1 ? Slot2 : Slot3; }
        /// <summary>
        /// Uses the same index mapping as Get, so an out-of-range slot overwrites Slot3.
        /// </summary>
        public void Set(int slot, string key) { if (slot == 0) Slot1 = key; else if (slot == 1) Slot2 = key; else Slot3 = key; }
        // An enabled spec overrides when any slot differs from the sentinel.
        public bool HasOverride() { return Enabled && (Slot1 != AbilityCatalog.Keep || Slot2 != AbilityCatalog.Keep || Slot3 != AbilityCatalog.Keep); }
    }

    // A vanilla ability with its display label and in-game name.
    public sealed class AbilityDefinition
    {
        /// <summary>
        /// Find matches this with case-sensitive string equality, so lookups must use the exact key
        /// spelling.
        /// </summary>
        public readonly string Key;
        public readonly string Label;
        public readonly string NativeName;
        public readonly int Icon;
        public AbilityDefinition(string key, string label, string nativeName, int icon)
        {
            Key = key; Label = label; NativeName = nativeName; Icon = icon;
        }
    }
    public static class AbilityCatalog
    {
        /// <summary>
        /// No entry in All uses this key, so Find(Keep) returns null.
        /// </summary>
        public const string Keep = "keep";
        /// <summary>
        /// Icon runs 0 to 29 in table order, so each entry's Icon equals its array index. Label is
        /// the Portuguese display text and NativeName the in-game name.
        /// </summary>
        public static readonly AbilityDefinition[] All = new[]
        {
            new AbilityDefinition("Drill", "Furadeira", "Drill", 0),
            new AbilityDefinition("Beam", "Laser", "Beam", 1),
            new AbilityDefinition("Teleport", "Teletransporte", "Teleport", 2),
            new AbilityDefinition("Grenade", "Granada", "Grenade", 3),
            new AbilityDefinition("Magnet", "Ímã", "Magnet gun", 4),
            new AbilityDefinition("TimeStop", "Parar o tempo", "Time stop", 5),
            new AbilityDefinition("Roll", "Rolar", "Roll", 6),
            new AbilityDefinition("BlackHole", "Buraco negro", "Black hole", 7),
            new AbilityDefinition("Push", "Empurrão", "Push", 8),
            new AbilityDefinition("Gust", "Vento", "Gust", 9),
            new AbilityDefinition("Revive", "Reviver", "Revival", 10),
            new AbilityDefinition("Random", "Aleatória", "Random", 11),
            new AbilityDefinition("Missile", "Míssil", "Missile", 12),
            new AbilityDefinition("Mine", "Mina", "Mine", 13),
            new AbilityDefinition("Bow", "Arco e flecha", "Bow", 14),
            new AbilityDefinition("Dash", "Impulso", "Dash", 15),
            new AbilityDefinition("Grapple", "Gancho", "Grappling hook", 16),
            new AbilityDefinition("Invisibility", "Invisibilidade", "Invisibility", 17),
            new AbilityDefinition("Spike", "Espada", "Spike", 18),
            new AbilityDefinition("Grow", "Aumentar", "Growth ray", 19),
            new AbilityDefinition("Engine", "Foguete", "Engine", 20),
            new AbilityDefinition("Blink", "Raio de sumiço", "Blink gun", 21),
            new AbilityDefinition("Rock", "Pedra", "Rock", 22),
            new AbilityDefinition("Platform", "Criar plataforma", "Platform", 23),
            new AbilityDefinition("Meteor", "Meteoro", "Meteor", 24),
            new AbilityDefinition("Shrink", "Diminuir", "Shrink ray", 25),
            new AbilityDefinition("Macho", "Jogar", "Throw", 26),
            new AbilityDefinition("Tesla", "Tesla", "Tesla coil", 27),
            new AbilityDefinition("Duplicator", "Duplicador", "Duplicator", 28),
            new AbilityDefinition("SmokeGrenade", "Fumaça", "Smoke", 29),
        };
        /// <summary>
        /// Array.Find returns the first entry with an equal Key, or null when none matches, for
        /// example for Keep.
        /// </summary>
        public static AbilityDefinition Find(string key) { return Array.Find(All, a => a.Key == key); }
    }

    [Serializable] public sealed class EventSpec
    {
        /// <summary>
        /// Start and Interval are in seconds, on the same time base that EventClock.Due receives.
        /// </summary>
        public int Id; public double X, Y, Start, Interval;
        public double VelocityX, VelocityY, AngularVelocity, Angle;
        public double HoldSeconds, ChargeSeconds;
        public string Name = "Evento", Type = "grenade"; public bool Enabled = true;
        public double Scale = 1, Duration = 8, Fuse = 3, Gravity = 1, Radius = 12;
        /// <summary>
        /// Count 0 means unlimited firings; otherwise EventClock stops reporting Due after Count
        /// firings.
        /// </summary>
        public double Strength = 20, Length = 40; public int Count = 1;
        public string Ability = "Random";
        public double PlatformFactor = 0.8, PlayerFactor = 0.8;
        public double HoleGrowth = 50;
    }
    [Serializable] public sealed class BodyRule
    {
        public int Id; public double X, Y, Gravity = 0, MassFactor = 1; public bool OverrideGravity;
    }
    public static class EventTiming
    {
        public static bool Sustained(EventSpec e) { return e.Type == "laser" || e.Type == "wind" || e.Type == "magnet"; }
        public static bool Holdable(EventSpec e) { return Sustained(e) || e.Type == "grenade" || e.Type == "smoke"; }
        /// <summary>
        /// A positive HoldSeconds overrides Duration. With the defaults HoldSeconds 0 and Duration
        /// 8, the result is 8.
        /// </summary>
        public static double ActiveSeconds(EventSpec e) { return e.HoldSeconds > 0 ? e.HoldSeconds : e.Duration; }
    }
    // Tracks when an event is next due and how often it has fired.
    public sealed class EventClock
    {
        /// <summary>
        /// Next starts at the spec's Start and is the time of the next firing; Emitted counts the
        /// calls to Consume.
        /// </summary>
        readonly EventSpec spec; public double Next; public int Emitted;
        public EventClock(EventSpec e) { spec = e; Next = e.Start; }
        /// <summary>
        /// The 1e-6 tolerance keeps a Next built by repeated additions from being missed by
        /// rounding. With Start 2, the event is due once time reaches 1.999999. Due only reads
        /// state and changes nothing.
        /// </summary>
        public bool Due(double time) { return spec.Enabled && (spec.Count == 0 || Emitted < spec.Count) && time + 1e-6 >= Next; }
        /// <summary>
        /// Next advances from the scheduled time rather than the poll time, so the schedule does
        /// not drift. Start 2 with Interval 3 fires at 2, 5 and 8. After a large time jump, Due
        /// stays true for each missed slot until they are consumed. An Interval of 0 or less sets
        /// Next to infinity, so the event fires once.
        /// </summary>
        public void Consume() { Emitted++; Next = spec.Interval > 0 ? Next + spec.Interval : double.PositiveInfinity; }
    }
}
