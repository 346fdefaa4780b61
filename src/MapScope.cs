/*
 * Collects one map's surface definitions and undo actions. Restore runs the actions once, last
 * added first, and later calls do nothing.
 */
using System;
using System.Collections.Generic;

namespace BelteVo
{
    public sealed class MapScope
    {
        public readonly List<SurfaceDefinition> Definitions=new List<SurfaceDefinition>();public readonly HashSet<int> Before=new HashSet<int>();public readonly List<Action> RestoreActions=new List<Action>();public bool DesertEnabled;public bool Restored;
        public void Restore(){if(Restored)return;for(var i=RestoreActions.Count-1;i>=0;i--)RestoreActions[i]();Restored=true;}
    }
}
