// Stand-in for the OS's input injection: each injection is printed as a line instead of moving a
// real cursor or pressing a real key.
using OneMouse.Core;

namespace OneMouse.Stubs;

public sealed class PrintInjector : IInputInjector
{
    private readonly TextWriter _out;

    public PrintInjector(TextWriter output) => _out = output;

    public void MoveTo(int x, int y) => _out.WriteLine($"inject: cursor at {x},{y}");

    public void Button(MouseButton b, bool down) => _out.WriteLine($"inject: {b} {(down ? "down" : "up")}");

    public void Wheel(int dx, int dy) => _out.WriteLine($"inject: wheel {dx},{dy}");

    // Printed as the Linux key code a uinput device would take, or the scan where there is none.
    public void Key(ushort scancode, KeyFlags flags) =>
        _out.WriteLine($"inject: key {KeyMaps.PcToLinux(scancode, flags.HasFlag(KeyFlags.Extended))?.ToString() ?? $"scan {scancode:X2}"} {(flags.HasFlag(KeyFlags.Down) ? "down" : "up")}");

    public void ReleaseAll() => _out.WriteLine("inject: all released");
}
