/*
 * CloudTravel is a four-phase loop. It moves outward at Speed for LegSeconds, pauses 0.4 s,
 * returns over the same time, snaps to zero, pauses 0.4 s again, then waits for Begin with a new
 * direction. ContactClock accumulates contact time up to a cap and clears it only after a full
 * recovery period away.
 */
using System;
using HarmonyLib;

namespace BelteVo {
public enum CloudTravelPhase { Outward, TurnPause, Returning, HomePause }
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
        // Splits one step across phase boundaries, crossing at most eight per call. For example,
        // with LegSeconds 20 and Age 19.9, a dt of 0.3 ends Outward with 0.1 and spends 0.2 in
        // TurnPause.
        for (int guard=0;guard<8&&dt>BoplFixedMath.Fix.Zero&&!NeedsDirection;guard++) {
            BoplFixedMath.Fix duration=Phase==CloudTravelPhase.Outward||Phase==CloudTravelPhase.Returning?LegSeconds:(BoplFixedMath.Fix)0.4;
            BoplFixedMath.Fix sample=BoplFixedMath.Fix.Min(dt,duration-Age);Age+=sample;dt-=sample;
            if (Phase==CloudTravelPhase.Outward) Offset+=(BoplFixedMath.Fix)Direction*Speed*sample;
            if (Phase==CloudTravelPhase.Returning) Offset-=(BoplFixedMath.Fix)Direction*Speed*sample;
            if (Age<duration) break; Age=BoplFixedMath.Fix.Zero;
            if (Phase==CloudTravelPhase.Outward) Phase=CloudTravelPhase.TurnPause; else if (Phase==CloudTravelPhase.TurnPause) Phase=CloudTravelPhase.Returning;
            else if (Phase==CloudTravelPhase.Returning) { Offset=BoplFixedMath.Fix.Zero; Phase=CloudTravelPhase.HomePause; } else NeedsDirection=true;
        }
    }
}
public sealed class ContactClock {
    public BoplFixedMath.Fix Elapsed { get; private set; }
    public BoplFixedMath.Fix Away { get; private set; }
    public void Tick(bool contact,bool near,BoplFixedMath.Fix dt,BoplFixedMath.Fix cap,BoplFixedMath.Fix recovery) {
        if(dt<=BoplFixedMath.Fix.Zero)return;
        if(contact){Away=BoplFixedMath.Fix.Zero;Elapsed=BoplFixedMath.Fix.Min(cap,Elapsed+dt);return;}
        // Being near holds the away timer at zero but keeps Elapsed; only a full recovery period
        // of being away clears Elapsed.
        if(near){Away=BoplFixedMath.Fix.Zero;return;}
        Away=BoplFixedMath.Fix.Min(recovery,Away+dt);if(Away>=recovery)Elapsed=BoplFixedMath.Fix.Zero;
    }
    public void Reset(){Elapsed=BoplFixedMath.Fix.Zero;Away=BoplFixedMath.Fix.Zero;}
}
}
