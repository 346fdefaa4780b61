/*
 * Component naming a platform's model, surface kind and options.
 */
using UnityEngine;

namespace BelteVo
{
public sealed class MelvolinSurface:MonoBehaviour
{
 public string ModelName;
 public SurfaceKind Kind;
 internal int[] DecorationTest;
 public MelvolinMapData.SurfaceOptions Options;
}
}
