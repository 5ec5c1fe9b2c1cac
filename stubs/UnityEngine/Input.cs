// Stand-in for Unity's Input and UnityEngine.InputSystem (no engine here): mouse clicks fed in by the Host.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<int> _pending = new HashSet<int>(), _down = new HashSet<int>();
        public static void PressMouseButton(int button) => _pending.Add(button);
        public static bool GetMouseButtonDown(int button) => _down.Contains(button);
        internal static void BeginFrame() { _down.Clear(); _down.UnionWith(_pending); _pending.Clear(); }
        internal static void EndFrame() => _down.Clear();
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
        }
    }
}
