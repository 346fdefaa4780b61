using System;
using System.Collections.Generic;

namespace MelvolinMapData
{
    // The map editor's saved document, filled field by field from its JSON by MapEditorBridge.Decode.
    [Serializable] public sealed class ToolDocument
    {
        public List<EventSpec> Events = new List<EventSpec>();
        public List<MotionSpec> Motions = new List<MotionSpec>();
        public List<SurfaceOptions> Surfaces = new List<SurfaceOptions>();
        public List<BodyRule> Bodies = new List<BodyRule>();
        public List<PlayerLoadoutSpec> PlayerLoadouts = new List<PlayerLoadoutSpec>();
        public double PlayerGravity = 1, PlayerJump = 1;
        public bool OverrideRoundTimer; public double RoundSeconds = 120;
        public DesertHeatOptions DesertHeat;

        static readonly string[] EventTypes = { "arrow", "grenade", "blackhole", "whitehole", "mine", "missile", "smoke", "explosion", "ability", "boulder", "laser", "wind", "magnet", "grow", "shrink", "duplicator" };

        /// <summary>
        /// Refuses what the runtime cannot run: unknown event types and abilities, motions and sand
        /// ramps whose timing divides by zero, and zero factors used as divisors.
        /// </summary>
        public void Validate()
        {
            foreach (var e in Events)
            {
                if (Array.IndexOf(EventTypes, e.Type) < 0) throw new ArgumentException("Tipo de evento desconhecido: " + e.Type);
                if ((e.Type == "grow" || e.Type == "shrink") && e.HoleGrowth == 0) throw new ArgumentException("HoleGrowth zero: " + e.Name);
                if (e.Type == "ability" && e.Ability != "Random" && AbilityCatalog.Find(e.Ability) == null) throw new ArgumentException("Habilidade desconhecida: " + e.Ability);
            }
            foreach (var m in Motions) m.Validate();
            foreach (var s in Surfaces)
                if (s.SandFullSeconds <= s.SandRampStart) throw new ArgumentException("Opcoes de superficie invalidas: " + s.Id);
            foreach (var b in Bodies)
                if (b.MassFactor == 0) throw new ArgumentException("MassFactor zero: " + b.Id);
            foreach (var p in PlayerLoadouts)
                for (int slot = 0; slot < 3; slot++)
                    if (p.Get(slot) != AbilityCatalog.Keep && AbilityCatalog.Find(p.Get(slot)) == null) throw new ArgumentException("Habilidade desconhecida: " + p.Get(slot));
            if (DesertHeat != null) DesertHeat.Validate();
        }
    }

    // Per-platform surface tuning, bound by Id and position.
    [Serializable] public sealed class SurfaceOptions
    {
        public int Id; public double X, Y; public bool Enabled = true;
        public double IceTraction = 0.1, IceDrag = 0.75, IceSlope = 16;
        public double SandInitial = 0.8, SandFinal = 0.5, SandRampStart = 2, SandFullSeconds = 5, SandRecovery = 3.7, SandDepth = 0.65;
        public double LavaCookSeconds = 5, LavaRecovery = 4;
        public double BubbleDelay = 2.2, BubbleRespawnSeconds = 10, BubbleBob = 0.3, BubbleBobSpeed = 0.9, BubblePush = 1; public bool BubbleRespawn = true;
        public double CloudSpeed = 0.4, CloudTurnSeconds = 20, CloudLifetime = 12, CloudShakeSeconds = 6;
        public double DamageMultiplier = 1; public bool Destructible = true, RootCamouflage = true;
    }

    // A platform's scripted motion: legs between Points, or a list of Steps.
    [Serializable] public sealed class MotionSpec
    {
        public int Id; public double AnchorX, AnchorY;
        public List<Point> Points = new List<Point>();
        public List<MotionStep> Steps = new List<MotionStep>();
        public string Mode = "pingpong"; public bool Smooth = true;
        public double Start, TravelSeconds = 2, PauseSeconds, SpinDegrees;

        /// <summary>
        /// Legs between points divide by TravelSeconds, and steps by their own Seconds.
        /// </summary>
        public void Validate()
        {
            if (Steps.Count == 0 && Points.Count > 0 && TravelSeconds <= 0) throw new ArgumentException("TravelSeconds deve ser positivo: " + Id);
            foreach (var s in Steps)
                if (s.Seconds <= 0) throw new ArgumentException("Etapa de trajeto sem duracao: " + Id);
        }
    }

    [Serializable] public sealed class MotionStep
    {
        public string Kind = "move"; public double X, Y, Degrees, Seconds = 1;
    }

    public sealed class MotionState
    {
        public Point Position; public double Degrees;
    }

    [Serializable] public struct Point
    {
        public double X, Y;
        public Point(double x, double y) { X = x; Y = y; }
    }

    // The desert's heat-wave schedule.
    [Serializable] public sealed class DesertHeatOptions
    {
        public bool Enabled = true;
        public double MinInterval = 10, MaxInterval = 20, ChancePercent = 50, Duration = 10, StartDelay = 0;

        /// <summary>
        /// DesertCycle counts intervals in half-second ticks: a schedule needs at least one tick
        /// between waves and a maximum not below the minimum.
        /// </summary>
        public void Validate()
        {
            if (!(Math.Round(MinInterval * 2.0) >= 1 && MaxInterval >= MinInterval))
                throw new ArgumentException("Opcoes de calor do deserto invalidas.");
        }
    }
}
