// Stand-in for Unity's legacy input module: a key is down on the frame the host presses it
// (StandIn.KeysDown).
namespace UnityEngine
{
    public static class Input
    {
        public static bool GetKeyDown(string name) { return StandIn.KeysDown.Contains(name); }
    }
}
