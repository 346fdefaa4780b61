/*
 * Reads up to two test decoration indices for a sand platform from parsed map data. It returns
 * null unless the kind is Sand, the root flag is the boolean true and the platform has the list
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BelteVo {
internal static class DecorationTestSpec {
    internal static int[] Read(IDictionary<string,object> root,IDictionary<string,object> platform,SurfaceKind kind) {
        object enabled,raw;if(kind!=SurfaceKind.Sand||root==null||!root.TryGetValue("MorePlatformsDecorationTest",out enabled)||!(enabled is bool)||!(bool)enabled||!platform.TryGetValue("MorePlatformsTestDecorations",out raw))return null;
        IEnumerable values=raw as IEnumerable;if(values==null||raw is string)throw new ArgumentException("Lista de enfeites de teste invalida.");
        List<int> indices=new List<int>();
        // Each entry must be a whole number from 0 to 11, e.g. [3, 7] gives {3, 7}, while 2.5 or a
        // third entry throws.
        foreach(object value in values){if(!(value is double)&&!(value is float)&&!(value is int)&&!(value is long))throw new ArgumentException("Enfeite de teste deve ser um indice numerico.");double item=Convert.ToDouble(value);if(Double.IsNaN(item)||item<0||item>11||item!=Math.Floor(item)||indices.Count>=2)throw new ArgumentException("Use ate dois indices de enfeite entre 0 e 11.");indices.Add((int)item);}
        return indices.ToArray();
    }
}
}
