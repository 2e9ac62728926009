// Stand-in for Unity's input system (UnityEngine.InputSystem): each client has its own keyboard and
// gamepad, either of which may be absent, and a press set by the caller lasts for one frame.
using Photon.Pun;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private int pressedFrame = -1;

        /// <summary>Set before a frame, it is true during that frame only.</summary>
        public bool wasPressedThisFrame
        {
            get => pressedFrame == Frames.count;
            set => pressedFrame = value ? Frames.count : -1;
        }
    }

    public class DpadControl
    {
        public ButtonControl down { get; } = new();
    }

    public class Keyboard
    {
        private static readonly PerClient<Keyboard> devices = new();

        public static Keyboard current { get => devices.Current; set => devices.Current = value; }

        public ButtonControl digit5Key { get; } = new();
    }

    public class Gamepad
    {
        private static readonly PerClient<Gamepad> devices = new();

        public static Gamepad current { get => devices.Current; set => devices.Current = value; }

        public DpadControl dpad { get; } = new();
    }
}
