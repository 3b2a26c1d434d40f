// Stand-in for the OS's screens: this machine has no display, so the layout is what the start's
// `screens` command last set (one 1920x1080 screen at 0,0 until then).
using OneMouse.Core;

namespace OneMouse.Stubs;

public sealed class StubScreens : IDesktop
{
    private volatile IReadOnlyList<ScreenRect> _screens = new[] { new ScreenRect(0, 0, 1920, 1080) };

    public IReadOnlyList<ScreenRect> Screens() => _screens;

    public void Set(IReadOnlyList<ScreenRect> screens) => _screens = screens;
}
