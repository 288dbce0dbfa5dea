using System.Runtime.InteropServices;
using ElvaRia.Core.DTOs;

namespace ElvaRia.RemoteControl.Simulation;

/// <summary>
/// Replays the controller's mouse and keyboard on this machine through user32 SendInput. Windows only.
/// </summary>
public sealed class RemoteInputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheel = 0x0800;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyUp = 0x0002;

    // Modifiers bits: 1 Shift, 2 Ctrl, 4 Alt, 8 Win (as virtual-key codes).
    private static readonly (int Bit, ushort Vk)[] ModifierKeys = { (1, 0x10), (2, 0x11), (4, 0x12), (8, 0x5B) };

    /// <summary>
    /// Actions: move, down, up, click, wheel. Buttons: left (default), right, middle. X and Y are
    /// remote frame pixels; absolute input maps them onto the local primary screen.
    /// </summary>
    public void ApplyMouse(MouseEventPayload payload, int remoteWidth, int remoteHeight)
    {
        var move = Mouse(MouseMove | MouseAbsolute,
            (int)(payload.X * 65535L / remoteWidth), (int)(payload.Y * 65535L / remoteHeight));
        var (down, up) = payload.Button?.ToLowerInvariant() switch
        {
            "right" => (MouseRightDown, MouseRightUp),
            "middle" => (MouseMiddleDown, MouseMiddleUp),
            _ => (MouseLeftDown, MouseLeftUp)
        };

        switch (payload.Action.ToLowerInvariant())
        {
            case "move": Send(move); break;
            case "down": Send(move, Mouse(down)); break;
            case "up": Send(move, Mouse(up)); break;
            case "click": Send(move, Mouse(down), Mouse(up)); break;
            case "wheel": Send(Mouse(MouseWheel, data: payload.Delta)); break;
        }
    }

    /// <summary>Actions: down, up, press. KeyCode is a Windows virtual-key code.</summary>
    public void ApplyKeyboard(KeyboardEventPayload payload)
    {
        var mods = ModifierKeys.Where(m => (payload.Modifiers & m.Bit) != 0).Select(m => m.Vk).ToList();
        var key = (ushort)payload.KeyCode;
        var inputs = new List<Input>();
        var action = payload.Action.ToLowerInvariant();

        if (action is "down" or "press")
        {
            inputs.AddRange(mods.Select(vk => Key(vk, 0)));
            inputs.Add(Key(key, 0));
        }
        if (action is "up" or "press")
        {
            inputs.Add(Key(key, KeyUp));
            inputs.AddRange(mods.AsEnumerable().Reverse().Select(vk => Key(vk, KeyUp)));
        }

        if (inputs.Count > 0) Send(inputs.ToArray());
    }

    private static Input Mouse(uint flags, int x = 0, int y = 0, int data = 0) => new()
    {
        Type = InputMouse,
        Union = new InputUnion { Mouse = new MouseInput { Dx = x, Dy = y, MouseData = data, Flags = flags } }
    };

    private static Input Key(ushort vk, uint flags) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion { Keyboard = new KeybdInput { Vk = vk, Flags = flags } }
    };

    private static void Send(params Input[] inputs) =>
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);
}
