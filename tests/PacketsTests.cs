/*
 * Checks each packet encoder against its reader. Coordinates are clamped to the 16-bit signed
 * range, and pointer and scroll prefs travel in hundredths within a clamp. Screen lists read back
 * in full, and clipboard text is split into chunks that a ClipboardAssembler joins back together.
 */
using System.Text;
using OneMouse.Core;

namespace OneMouse.Core.Tests;

public class PacketsTests
{
    [Fact]
    public void CoordinatesAreClampedTo16Bits()
    {
        // 40000 is above 32767 and -40000 is below -32768, so each reads back as the nearest
        // limit.
        Assert.Equal((32767, -32768), Packets.ReadXy(Packets.Xy(Msg.Move, 40000, -40000)));
        Assert.Equal((-5, 7), Packets.ReadXy(Packets.Wheel(-5, 7)));
    }

    [Theory]
    [InlineData(1.5, 2, 1.5, 2)]
    [InlineData(0.001, 1000, 0.01, 600)]
    public void PrefsTravelInHundredthsWithinTheClamp(double pointer, double scroll, double readPointer, double readScroll)
    {
        Assert.Equal((readPointer, readScroll), Packets.ReadPrefs(Packets.Prefs(pointer, scroll)));
        // A bare four-byte buffer reads as null rather than as prefs.
        Assert.Null(Packets.ReadPrefs(new byte[4]));
    }

    [Fact]
    public void ScreensReadBackAndAShortPacketYieldsFewer()
    {
        var screens = new[] { new ScreenRect(-1920, 0, 1920, 1080), new ScreenRect(0, -200, 2560, 1440) };
        var p = Packets.Screens(screens);
        Assert.Equal(screens, Packets.ReadScreens(p));
        // Dropping the last byte leaves the second screen incomplete, so only the first screen is
        // read.
        Assert.Equal(screens[..1], Packets.ReadScreens(p[..^1]));
    }

    [Fact]
    public void LongClipboardTextGoesInChunksAndComesBackWhole()
    {
        var text = new string('x', 69990) + "äöü€é";
        var chunks = Packets.ClipboardText(text);
        // The third byte marks whether more chunks follow: it is 1 on every chunk but the last.
        Assert.Equal(new[] { 1, 1, 0 }, chunks.Select(c => (int)c[2]));
        Assert.All(chunks, c => Assert.Equal((byte)Msg.Clipboard, c[0]));

        var asm = new ClipboardAssembler();
        Assert.Null(asm.Add(chunks[0]));
        Assert.Null(asm.Add(chunks[1]));
        Assert.Equal(text, asm.Add(chunks[2]));
    }

    [Fact]
    public void AStreamOverTheCeilingIsDroppedAndTheNextIsRead()
    {
        var asm = new ClipboardAssembler();
        var big = Packets.ClipboardText(new string('a', Packets.ClipboardMax + 1));
        // Every chunk of an oversized stream gives null, yet the assembler is not left stuck and
        // reads the next stream.
        Assert.All(big, c => Assert.Null(asm.Add(c)));
        Assert.Equal("next", asm.Add(Packets.ClipboardText("next").Single()));
    }
}
