using System;
using HarmonyLib;

namespace BelteVo {
public enum CloudTravelPhase { Outward, TurnPause, Returning, HomePause }
/// <summary>
/// Lifetime is used only while someone stands on the cloud; continuous standing past HomeSeconds
/// also ends it, e.g. with the defaults a 0.5 s stand destroys it.
/// </summary>
public sealed class CloudClock {
    public BoplFixedMath.Fix Lifetime=(BoplFixedMath.Fix)3.5, ShakeSeconds=(BoplFixedMath.Fix)0.35, HomeSeconds=(BoplFixedMath.Fix)0.5;
    public BoplFixedMath.Fix Used { get; private set; }
    public BoplFixedMath.Fix Home { get; private set; }
    public bool Destroyed { get; private set; }
    public void Tick(bool contact, BoplFixedMath.Fix dt) {
        if (Destroyed||dt<=BoplFixedMath.Fix.Zero) return;
        // Stepping off resets only the continuous-standing timer; total use is kept.
        if (!contact) { Home=BoplFixedMath.Fix.Zero; return; }
        Used+=dt; Home+=dt;
        if (Used>=Lifetime||Home>=HomeSeconds) { Used=Lifetime; Destroyed=true; }
    }
    public float Shake(bool contact) {
        // Shaking starts only in the last ShakeSeconds of lifetime, e.g. after 3.15 s with the
        // defaults.
        if (!contact||Used<=Lifetime-ShakeSeconds) return 0f;
        float frequency=(float)Math.Min(1.0/10.0,1.0/30.0+(float)(Used/BoplFixedMath.Fix.Max((BoplFixedMath.Fix)1.0,Lifetime-ShakeSeconds))*(1.0/10.0-1.0/30.0));
        return (float)Math.Sin((float)Used*Math.PI*2.0*frequency*30.0)*42f;
    }
    /// <summary>
    /// A held ball is never destroyed by this overload.
    /// </summary>
    public void Destroy() { Used=Lifetime; Destroyed=true; } public void Destroy(MaterialBall projectile) { if(projectile==null||!projectile.Held) Destroy(); }
}
/// <summary>
/// Moves out for LegSeconds, pauses 0.4 s, returns for LegSeconds, pauses 0.4 s, then asks for a
/// new direction.
/// </summary>
public sealed class CloudTravel {
    public BoplFixedMath.Fix Speed=(BoplFixedMath.Fix)0.4, LegSeconds=(BoplFixedMath.Fix)20;
    public CloudTravelPhase Phase { get; private set; }
    public BoplFixedMath.Fix Age { get; private set; }
    public BoplFixedMath.Fix Offset { get; private set; }
    public int Direction { get; private set; }
    public bool NeedsDirection { get; private set; } = true;
    public void Begin(int direction) { Direction=direction>=0?1:-1;Age=BoplFixedMath.Fix.Zero;Offset=BoplFixedMath.Fix.Zero;Phase=CloudTravelPhase.Outward;NeedsDirection=false; }
    public void Tick(BoplFixedMath.Fix dt) {
        if (NeedsDirection||dt<=BoplFixedMath.Fix.Zero) return;
        // One large step can cross several phases; the guard caps the passes at 8.
        for (int guard=0;guard<8&&dt>BoplFixedMath.Fix.Zero&&!NeedsDirection;guard++) {
            BoplFixedMath.Fix duration=Phase==0||Phase==CloudTravelPhase.Returning?LegSeconds:(BoplFixedMath.Fix)0.4;
            BoplFixedMath.Fix sample=BoplFixedMath.Fix.Min(dt,duration-Age);Age+=sample;dt-=sample;
            if (Phase==0) Offset+=(BoplFixedMath.Fix)Direction*Speed*sample;
            if (Phase==CloudTravelPhase.Returning) Offset-=(BoplFixedMath.Fix)Direction*Speed*sample;
            if (Age<duration) break; Age=BoplFixedMath.Fix.Zero;
            if (Phase==0) Phase=CloudTravelPhase.TurnPause; else if (Phase==CloudTravelPhase.TurnPause) Phase=CloudTravelPhase.Returning;
            else if (Phase==CloudTravelPhase.Returning) { Offset=BoplFixedMath.Fix.Zero; Phase=CloudTravelPhase.HomePause; } else NeedsDirection=true;
        }
    }
}
public sealed class ContactClock {
    public BoplFixedMath.Fix Elapsed { get; private set; }
    public BoplFixedMath.Fix Away { get; private set; }
    /// <summary>
    /// Elapsed grows during contact up to cap; being near holds it; it returns to zero only after a
    /// full recovery time away.
    /// </summary>
    public void Tick(bool contact,bool near,BoplFixedMath.Fix dt,BoplFixedMath.Fix cap,BoplFixedMath.Fix recovery) {
        if(dt<=BoplFixedMath.Fix.Zero)return;
        if(contact){Away=BoplFixedMath.Fix.Zero;Elapsed=BoplFixedMath.Fix.Min(cap,Elapsed+dt);return;}
        if(near){Away=BoplFixedMath.Fix.Zero;return;}
        Away=BoplFixedMath.Fix.Min(recovery,Away+dt);if(Away>=recovery)Elapsed=BoplFixedMath.Fix.Zero;
    }
    public void Reset(){Elapsed=BoplFixedMath.Fix.Zero;Away=BoplFixedMath.Fix.Zero;}
}
public sealed class CloudContactMotion {
    public readonly ContactClock Clock=new ContactClock();
    public BoplFixedMath.Fix Offset { get; private set; }
    /// <summary>
    /// The values are per frame: the full 0.285 dip takes 0.285/0.00633 = 45 frames to reach, and
    /// recovery waits 0.285/0.0024 = about 119 frames.
    /// </summary>
    public static readonly BoplFixedMath.Fix Limit=(BoplFixedMath.Fix)0.285,RisePerFrame=(BoplFixedMath.Fix)0.006333333333333333,RecoveryPerFrame=(BoplFixedMath.Fix)0.0024;
    /// <summary>
    /// Each accepted touch adds one frame of sinking at once, before the next tick.
    /// </summary>
    public void Touch(BoplFixedMath.Fix normalY){if(normalY>=(BoplFixedMath.Fix)0.3)Clock.Tick(true,true,BoplFixedMath.Fix.One,CloudContactMotion.Limit/CloudContactMotion.RisePerFrame,(BoplFixedMath.Fix)1);}
    public void Tick(bool touching,BoplFixedMath.Fix dt){
        Clock.Tick(touching,false,dt,CloudContactMotion.Limit/CloudContactMotion.RisePerFrame,CloudContactMotion.Limit/CloudContactMotion.RecoveryPerFrame);
        Offset=BoplFixedMath.Fix.Min(CloudContactMotion.Limit,CloudContactMotion.RisePerFrame*Clock.Elapsed);
    }
}
}
