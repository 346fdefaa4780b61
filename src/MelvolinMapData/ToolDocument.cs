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
        /// Refuses what the runtime cannot run: unknown event types and abilities, clocks that
        /// would never advance, motions whose timing divides by zero, and factors used as divisors.
        /// </summary>
        public void Validate()
        {
            if (Events == null || Motions == null || Surfaces == null || Bodies == null || PlayerLoadouts == null) throw new ArgumentException("Documento incompleto.");
            foreach (var e in Events)
            {
                if (Array.IndexOf(EventTypes, e.Type) < 0) throw new ArgumentException("Tipo de evento desconhecido: " + e.Type);
                if (e.Count < 0 || e.Interval < 0) throw new ArgumentException("Relogio de evento invalido: " + e.Name);
                if ((e.Type == "grow" || e.Type == "shrink") && e.HoleGrowth == 0) throw new ArgumentException("HoleGrowth zero: " + e.Name);
                if (e.Type == "ability" && e.Ability != "Random" && AbilityCatalog.Find(e.Ability) == null) throw new ArgumentException("Habilidade desconhecida: " + e.Ability);
            }
            foreach (var m in Motions) m.Validate();
            foreach (var s in Surfaces)
                if (s.SandFullSeconds <= s.SandRampStart || s.DamageMultiplier < 0) throw new ArgumentException("Opcoes de superficie invalidas: " + s.Id);
            foreach (var b in Bodies)
                if (b.MassFactor <= 0) throw new ArgumentException("MassFactor deve ser positivo: " + b.Id);
            foreach (var p in PlayerLoadouts)
                for (int slot = 0; slot < 3; slot++)
                    if (p.Get(slot) != AbilityCatalog.Keep && AbilityCatalog.Find(p.Get(slot)) == null) throw new ArgumentException("Habilidade desconhecida: " + p.Get(slot));
            if (OverrideRoundTimer && RoundSeconds <= 0) throw new ArgumentException("RoundSeconds deve ser positivo.");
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

        public void Validate()
        {
            if (Points == null || Steps == null || (Mode != "once" && Mode != "loop" && Mode != "pingpong")) throw new ArgumentException("Trajeto invalido: " + Id);
            if (Steps.Count == 0)
            {
                if (Points.Count > 0 && TravelSeconds <= 0) throw new ArgumentException("TravelSeconds deve ser positivo: " + Id);
                return;
            }
            foreach (var s in Steps)
                if ((s.Kind != "move" && s.Kind != "rotate") || s.Seconds <= 0) throw new ArgumentException("Etapa de trajeto invalida: " + Id);
            if (Mode == "loop" && TravelSeconds <= 0) throw new ArgumentException("TravelSeconds deve ser positivo: " + Id);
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
        /// DesertCycle counts intervals in half-second ticks and needs at least one, a maximum not
        /// below the minimum, a chance of 0 to 100 percent and a wave that lasts.
        /// </summary>
        public void Validate()
        {
            if (!(MinInterval >= 0.5 && MaxInterval >= MinInterval && ChancePercent >= 0 && ChancePercent <= 100 && Duration > 0 && StartDelay >= 0 && MaxInterval < 1e6 && StartDelay < 1e6))
                throw new ArgumentException("Opcoes de calor do deserto invalidas.");
        }
    }
}
