using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RemoteLesson;

/// <summary>What RemoteInput throws when Windows refuses input or the call cannot be made.</summary>
internal sealed class InputRejectedException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Applies the viewer's 9-byte input packets on the sharer's desktop with SendInput. Created on
/// the STA input thread, which also calls RecoverButtons every 250 ms.
/// </summary>
internal sealed class RemoteInput : IDisposable {
    private const uint MouseType = 0, KeyboardType = 1;
    private const uint Move = 0x0001, Absolute = 0x8000, WheelFlag = 0x0800;
    private const uint ExtendedKey = 0x0001, KeyUp = 0x0002;
    /// <summary>Down and up flags for the left, right and middle buttons.</summary>
    private static readonly uint[] Down = [0x0002, 0x0008, 0x0020], Up = [0x0004, 0x0010, 0x0040];
    /// <summary>Virtual keys that need the extended flag: arrows, the navigation block, right-hand modifiers and the like.</summary>
    private static readonly HashSet<int> ExtendedKeys = [0x03, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, 0x2C, 0x2D, 0x2E, 0x5B, 0x5C, 0x5D, 0x6F, 0x90, 0xA3, 0xA5];
    private readonly HashSet<int> keys = [];
    /// <summary>Buttons pressed here, as the viewer's mask: 1 left, 2 right, 4 middle.</summary>
    private int buttons;
    private long lastMask = Environment.TickCount64;

    public Task ApplyAsync(byte[] packet, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        int x = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(1));
        int y = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(3));
        int detail = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(5));
        switch (packet[0]) {
            case 1:
                Send(Mouse(x, y, Move | Absolute));
                lastMask = Environment.TickCount64;
                if ((detail & Wire.PointerStatePresent) != 0) Sync(detail & 7);
                break;
            case 2 or 3 when detail is >= 0 and <= 2:
                Send(Mouse(x, y, Move | Absolute), Mouse(x, y, packet[0] == 2 ? Down[detail] : Up[detail]));
                if (packet[0] == 2) buttons |= 1 << detail; else buttons &= ~(1 << detail);
                lastMask = Environment.TickCount64;
                break;
            case 4:
                Send(Mouse(x, y, Move | Absolute), Mouse(x, y, WheelFlag, detail));
                break;
            case 5 or 6:
                Send(Key(detail, packet[0] == 6));
                if (packet[0] == 5) keys.Add(detail); else keys.Remove(detail);
                break;
            case 7:
                ReleaseAll();
                break;
            case 9 or 10 when detail is >= 0 and <= 2:
                var click = new List<Input> { Mouse(x, y, Move | Absolute) };
                for (int count = packet[0] == 10 ? 2 : 1; count > 0; count--) {
                    click.Add(Mouse(x, y, Down[detail]));
                    click.Add(Mouse(x, y, Up[detail]));
                }
                Send([.. click]);
                break;
            case 12:
                lastMask = Environment.TickCount64;
                Sync(detail & 7);
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Releases held buttons once the viewer's mask and moves have stopped coming for a second, so
    /// a stalled link leaves no button stuck.
    /// </summary>
    public void RecoverButtons() {
        if (buttons != 0 && Environment.TickCount64 - lastMask > 1000) Sync(0);
    }

    public void Dispose() {
        try { ReleaseAll(); }
        catch (InputRejectedException) { }
    }

    /// <summary>Releases every button held here but missing from the viewer's mask.</summary>
    private void Sync(int mask) {
        for (int button = 0; button < 3; button++) {
            if ((buttons & ~mask & 1 << button) == 0) continue;
            Send(Mouse(0, 0, Up[button]));
            buttons &= ~(1 << button);
        }
    }

    private void ReleaseAll() {
        Sync(0);
        foreach (int key in keys.ToArray()) {
            Send(Key(key, true));
            keys.Remove(key);
        }
    }

    private static Input Mouse(int x, int y, uint flags, int data = 0) =>
        new() { Type = MouseType, Data = new() { Mouse = new() { X = x, Y = y, MouseData = data, Flags = flags } } };

    private static Input Key(int key, bool up) => new() {
        Type = KeyboardType,
        Data = new() { Keyboard = new() {
            VirtualKey = (ushort)key,
            Flags = (up ? KeyUp : 0) | (ExtendedKeys.Contains(key) ? ExtendedKey : 0) } }
    };

    private static void Send(params Input[] inputs) {
        uint sent;
        try { sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) {
            throw new InputRejectedException("تعذر تنفيذ الإدخال على هذا الجهاز | Input cannot be injected here: " + error.Message, error);
        }
        if (sent != inputs.Length)
            throw new InputRejectedException("رفض ويندوز الإدخال | Windows refused the input: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct Input {
        public uint Type;
        public InputData Data;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputData {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput {
        public int X, Y, MouseData;
        public uint Flags, Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput {
        public ushort VirtualKey, ScanCode;
        public uint Flags, Time;
        public IntPtr ExtraInfo;
    }
}

/// <summary>Why Windows may refuse input, shown under the rejection message.</summary>
internal static class InputDiagnostics {
    private const uint QueryLimitedInformation = 0x1000;

    public static string Describe() {
        string privilege;
        try {
            privilege = MainWindow.IsAdministrator()
                ? "البرنامج يعمل كمسؤول."
                : "البرنامج لا يعمل كمسؤول، فلا يصل إدخاله إلى نوافذ البرامج التي تعمل كمسؤول.";
        } catch (Exception) {
            privilege = "تعذر معرفة صلاحيات البرنامج.";
        }
        try {
            GetWindowThreadProcessId(Desktop.GetForegroundWindow(), out uint process);
            IntPtr handle = OpenProcess(QueryLimitedInformation, false, process);
            if (handle == IntPtr.Zero)
                return privilege + "\r\nالنافذة الأمامية تخص برنامجًا لا يمكن الاستعلام عنه (قد يعمل بصلاحيات أعلى).";
            CloseHandle(handle);
            return privilege;
        } catch (Exception) {
            return privilege + "\r\nتعذر فحص النافذة الأمامية على هذا الجهاز.";
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint process);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
