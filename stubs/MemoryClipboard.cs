// Stand-in for the OS's clipboard: the text is held in memory.
using OneMouse.Core;

namespace OneMouse.Stubs;

public sealed class MemoryClipboard : IClipboard
{
    private volatile string _text = "";

    public Task<string> GetTextAsync() => Task.FromResult(_text);

    public Task SetTextAsync(string text) { _text = text; return Task.CompletedTask; }
}
