/*
 * Runs one machine as either the host or the client from the console, then turns typed lines into
 * calls on the chosen service. The role comes from the first argument, which is saved, or else
 * from the saved settings; without either the program prints usage and exits with 2. Service
 * events become console lines, and pairing questions wait on a completion source that a later yes
 * or no line completes. Each line goes first to the role's own commands, then to the shared ones,
 * and any parse or argument error reprints help. On quit or end of input the service is disposed
 * and the exit code is 0.
 */
using OneMouse.Core;
using OneMouse.Stubs;

// Printed to standard error, with exit code 2, when the first argument is not host or client, or
// when no role was ever saved.
const string Usage = "Start as: dotnet run --project app -- host   (or -- client); later starts reuse the saved role.";
// The help texts are printed once at startup and again after every command that fails to parse, so
// the user sees the valid forms.
const string HostHelp = """
    Commands: mouse DX DY | button left|right|middle|x1|x2 down|up | wheel DX DY | key SCAN down|up [ext] | hotkey
      place NAME left|right|top|bottom | speed NAME X | scroll NAME X | pause | resume | send NAME PATH... | forget NAME | status
      screens X,Y,W,H ... | copy TEXT | paste | share keyboard|clipboard on|off | yes | no | quit
    """;
const string ClientHelp = """
    Commands: scan | hosts | connect N | forget | send PATH... | speeds POINTER SCROLL | status
      screens X,Y,W,H ... | copy TEXT | paste | share keyboard|clipboard on|off | yes | no | quit
    """;

var settings = new SettingsStore();
if (args.Length > 0)
{
    // Only the first argument counts; any other word there stops the program before the settings
    // change.
    if (args[0] is not ("host" or "client")) { Console.Error.WriteLine(Usage); return 2; }
    // The role is written into the settings before anything reads it, so the check below and later
    // starts without an argument both see it.
    settings.Update(s => s.Role = args[0] == "host" ? Role.Host : Role.Client);
}
if (settings.Current.Role == Role.None) { Console.Error.WriteLine(Usage); return 2; }

var screens = new StubScreens();
var clipboard = new MemoryClipboard();
// The pending pairing answer. It is null until the first prompt, and each prompt replaces it, so
// yes or no always answers the newest question; one typed before any prompt does nothing.
TaskCompletionSource<bool>? answer = null;
Task<bool> Confirm(PairingPrompt p)
{
    // RunContinuationsAsynchronously keeps the service code that awaits the answer from running
    // inline on the console thread inside TrySetResult.
    answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    Console.WriteLine($"Pair with {p.Peer.Name}? Code {p.Code}: type yes if the other screen shows the same, else no.");
    return answer.Task;
}
void Finished(TransferProgress p)
{
    // Progress reports also arrive while a transfer is running; only the final one is printed.
    if (!p.Finished) return;
    // An error takes precedence over the direction, and a finished receive with no Saved list
    // prints an empty list.
    Console.WriteLine(p.Error is { } e ? $"Transfer with {p.PeerName} failed: {e}"
        : p.Sending ? $"Sent {p.Files} file(s) to {p.PeerName}."
        : $"Saved from {p.PeerName}: {string.Join(", ", p.Saved ?? Array.Empty<string>())}");
}
// The name list is checked before parsing because Enum.Parse also accepts numbers: "Left" and
// "left" both give MouseButton.Left, while "3" throws FormatException and ends in the help text.
static T Pick<T>(string s) where T : struct, Enum =>
    Enum.GetNames<T>().Contains(s, StringComparer.OrdinalIgnoreCase) ? Enum.Parse<T>(s, true) : throw new FormatException();
// A case-sensitive two-word switch: Either("down", "down", "up") is true, Either("up", "down",
// "up") is false, and any other word throws FormatException.
static bool Either(string s, string yes, string no) => s == yes || (s == no ? false : throw new FormatException());

HostService? host = null;
ClientService? client = null;
// The hosts as last listed: discovery reorders the live list, and `connect N` means what was read.
IReadOnlyList<FoundHost> found = Array.Empty<FoundHost>();
// Built for both roles, but only host commands drive it; it uses the same screens object the
// services read.
var input = new StubInput(screens);
if (settings.Current.Role == Role.Host)
{
    host = Start.Host(settings, input, screens, clipboard, Confirm);
    Console.WriteLine($"DeskLinke host {settings.Current.Name}. Licence: {Licence(host.License)}");
    host.Notice += Console.WriteLine;
    // True means the cursor left for a client, and the peer name is taken from the session of the
    // device that is now active.
    host.Switched += away => Console.WriteLine(away ? $"Cursor on {host.SessionOf(host.Active ?? default)?.Peer.Name}" : "Cursor home");
    // The target's name comes from the saved devices, so it prints blank for a device that is not
    // in the settings.
    host.EdgeDrag += (id, side, x, y) => Console.WriteLine($"Dragging at the {side} edge ({x},{y}) toward {settings.Device(id)?.Name}");
    host.Transfer += Finished;
}
else
{
    client = Start.Client(settings, new PrintInjector(Console.Out), screens, clipboard, Confirm);
    Console.WriteLine($"DeskLinke client {settings.Current.Name}.");
    var shown = "";
    client.Changed += () =>
    {
        var now = $"{client.State}: {client.Detail}";
        // Interlocked.Exchange stores the new text and returns the old one, so a line is printed
        // only when the state or detail changed: two Changed events with the same text print once.
        if (now != Interlocked.Exchange(ref shown, now)) Console.WriteLine(now);
    };
    client.Arrived += () => Console.WriteLine("The cursor is here.");
    // The client hides its drop zone at the end of every round; only a shown one is worth a line.
    var zone = false;
    client.DropZone += (show, side, x, y) =>
    {
        // Trace: show, hide, hide prints the shown line and one hidden line, then stays quiet.
        if (show || zone) Console.WriteLine(show ? $"Drop zone at the {side} edge ({x},{y})" : "Drop zone hidden");
        zone = show;
    };
    client.Transfer += Finished;
}
// Ctrl+C ends the process at once: put the cursor home and every key up first.
Console.CancelKeyPress += (_, _) => { host?.StopNow(); client?.StopNow(); };
Console.WriteLine(host != null ? HostHelp : ClientHelp);

string? line;
// Ends at end of input, where ReadLine returns null, or on quit with any surrounding spaces.
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Splitting on single spaces with empty entries removed lets extra spaces between words
    // through; paths therefore cannot contain spaces.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    // Only parse and argument failures become help. A missing word raises IndexOutOfRangeException
    // from a[n], a bad number raises FormatException or OverflowException, and a list index out of
    // range raises an ArgumentException; any other exception leaves the loop.
    try
    {
        // A word that neither handler knows throws the same FormatException as bad arguments, so
        // both cases reprint help.
        if (!(host != null ? HostCommand(host, a) : ClientCommand(client!, a)) && !Common(a, line)) throw new FormatException();
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException or ArgumentException)
    {
        Console.WriteLine(host != null ? HostHelp : ClientHelp);
    }
}
if (host != null) await host.DisposeAsync(); else await client!.DisposeAsync();
return 0;

bool HostCommand(HostService h, string[] a)
{
    switch (a[0])
    {
        // Moves by the relative amounts DX, DY through input, the capture object the host service
        // was built with.
        case "mouse": input.Motion(int.Parse(a[1]), int.Parse(a[2])); break;
        case "button": input.Button(Pick<MouseButton>(a[1]), Either(a[2], "down", "up")); break;
        case "wheel": input.Wheel(int.Parse(a[1]), int.Parse(a[2])); break;
        case "key":
            // SCAN is hexadecimal: "key 1E down" sends 0x1E with Down, and "key 48 up ext" sends
            // Extended alone, where the missing Down flag means a release. A fourth word other
            // than ext throws, and a value past FFFF overflows into the help text.
            input.Key(Convert.ToUInt16(a[1], 16), (Either(a[2], "down", "up") ? KeyFlags.Down : 0)
                | (a.Length > 3 ? (a[3] == "ext" ? KeyFlags.Extended : throw new FormatException()) : 0));
            break;
        case "hotkey": input.Hotkey(); break;
        // NAME is resolved by Named, so either a saved name or the start of the device id works.
        case "place": h.Place(Named(a[1]), Pick<Side>(a[2])); break;
        case "speed": h.SetSpeed(Named(a[1]), double.Parse(a[2])); break;
        case "scroll": h.SetScroll(Named(a[1]), double.Parse(a[2])); break;
        case "pause": h.SetPaused(true); break;
        case "resume": h.SetPaused(false); break;
        // At least one path is required, and the task is not awaited, so the console keeps reading
        // while the files go.
        case "send": _ = h.SendFiles(Named(a[1]), a[2..] is { Length: > 0 } p ? p : throw new FormatException()); break;
        case "forget": h.Forget(Named(a[1])); break;
        case "status":
            // With no active device the cursor is local, so its position is shown instead of a
            // device name.
            Console.WriteLine($"Licence: {Licence(h.License)}; paused: {(h.Paused ? "yes" : "no")}; cursor: "
                + (h.Active is { } on ? $"on {settings.Device(on)?.Name}" : $"here at {input.Cursor.X},{input.Cursor.Y}") + $", {Os(h.CursorOs)}");
            foreach (var d in settings.Devices())
            {
                var s = h.SessionOf(d.Id);
                // The first eight characters of the id are what Named also accepts as a prefix; a
                // negative latency means nothing has been measured yet and prints a dash.
                Console.WriteLine($"  {d.Name} ({d.Id.ToString()[..8]}): {(s != null ? "connected" : "not connected")}, side {h.PlacementOf(d.Id)?.ToString() ?? "none"}, "
                    + $"speed {h.SpeedOf(d.Id)}, scroll {h.ScrollOf(d.Id)}, {Os(h.OsOf(d.Id))}, latency {(s?.LatencyMs is >= 0 and var ms ? $"{ms} ms" : "-")}");
            }
            break;
        default: return false;
    }
    return true;
}

bool ClientCommand(ClientService c, string[] a)
{
    switch (a[0])
    {
        case "scan":
            // Blocks the console until the Bluetooth scan finishes, then falls through to list
            // what was found.
            c.ScanBluetoothAsync().Wait();
            goto case "hosts";
        case "hosts":
            // Copies the live list so that later discovery cannot shift the numbers printed below.
            found = c.Found;
            if (found.Count == 0) Console.WriteLine("No computers found yet.");
            for (var i = 0; i < found.Count; i++) Console.WriteLine($"  {i + 1}. {found[i].Name} over {found[i].Transport} ({found[i].Address})");
            break;
        // N is one-based into the last listing: connect 1 picks found[0]. Zero, a number past the
        // list, or connect before any listing fails and shows help.
        case "connect": c.ConnectTo(found[int.Parse(a[1]) - 1]); break;
        case "forget": c.ForgetHost(); break;
        // No name is taken, because a client talks to its one host.
        case "send": _ = c.SendFiles(a[1..] is { Length: > 0 } p ? p : throw new FormatException()); break;
        case "speeds": c.SetSpeeds(double.Parse(a[1]), double.Parse(a[2])); break;
        case "status":
            // A negative latency prints a dash, and so do Speeds before any value is known.
            Console.WriteLine($"State: {c.State} ({c.Detail}); host: {c.HostName ?? "-"}; transport: {c.Transport ?? "-"}; latency: {(c.LatencyMs >= 0 ? $"{c.LatencyMs} ms" : "-")}; "
                + $"host OS: {Os(c.HostOs)}; cursor OS: {Os(c.CursorOs)}; speeds: {(c.Speeds is { } sp ? $"pointer {sp.Pointer}, scroll {sp.Scroll}" : "-")}");
            break;
        default: return false;
    }
    return true;
}

bool Common(string[] a, string line)
{
    switch (a[0])
    {
        case "screens":
            // Each word after screens must be four comma-separated integers: "screens
            // 0,0,1920,1080 1920,0,1280,1080" gives two rectangles. Any other count of numbers, or
            // no words at all, throws before anything is set.
            screens.Set(a[1..].Select(r => r.Split(',').Select(int.Parse).ToArray() is [var x, var y, var w, var ht] ? new ScreenRect(x, y, w, ht) : throw new FormatException()).ToList() is { Count: > 0 } list ? list : throw new FormatException());
            host?.RefreshDesktop();
            client?.RefreshScreens();
            break;
        // Takes the raw line past the four letters of copy, so inner spacing survives: "copy  a
        // b" stores "a  b".
        case "copy": clipboard.SetTextAsync(a.Length > 1 ? line.TrimStart()[4..].Trim() : throw new FormatException()); break;
        // Shows this machine's clipboard object, the same one both services were given.
        case "paste": Console.WriteLine(clipboard.GetTextAsync().Result); break;
        case "share":
            // The on or off word is checked before the setting name, and the choice is saved in
            // the settings the services read.
            var on = Either(a[2], "on", "off");
            if (a[1] == "keyboard") settings.Update(s => s.ShareKeyboard = on);
            else if (a[1] == "clipboard") settings.Update(s => s.ShareClipboard = on);
            else throw new FormatException();
            break;
        // Completes the pending prompt; TrySetResult ignores a second answer to the same question.
        case "yes": case "no": answer?.TrySetResult(a[0] == "yes"); break;
        default: return false;
    }
    return true;
}

// Matches a saved device by exact name or by a case-insensitive start of its id. The first match
// in saved order wins, and no match throws FormatException so the command shows help.
Guid Named(string name) =>
    settings.Devices().FirstOrDefault(d => d.Name == name || d.Id.ToString().StartsWith(name, StringComparison.OrdinalIgnoreCase))?.Id
    ?? throw new FormatException();

// An empty label, as for an unknown system, prints a dash.
static string Os(OsKind k) => OsInfo.Label(k) is { Length: > 0 } l ? l : "-";
// Only a trial shows the days left; every other kind prints its enum name.
static string Licence(LicenseStatus l) => l.Kind == LicenseKind.Trial ? $"Trial, {l.DaysLeft} days left" : l.Kind.ToString();

/// <summary>Joins the core to this machine's stand-ins as the program runs it; the tests start it the same way.</summary>
public static class Start
{
    /// <summary>The trial the licence comments describe, counted from the first start.</summary>
    public const int TrialDays = 14;

    /// <summary>
    /// Builds a host that accepts TCP and radio connections and gets the radio's address through a
    /// delegate rather than a fixed value. The trial start is written only on the first start and
    /// kept afterwards, so the licence counts from it across restarts; the licence is set before
    /// Start.
    /// </summary>
    public static HostService Host(SettingsStore settings, IInputCapture input, IDesktop screens, IClipboard clipboard,
        Func<PairingPrompt, Task<bool>> confirm)
    {
        // The radio takes connections beside Wi-Fi, and discovery announces its address.
        var radio = new StubRadio(settings.Identity);
        var host = new HostService(settings, input, screens, new IIncoming[] { new TcpIncoming(), radio }, () => radio.Address, confirm) { Clipboard = clipboard };
        // Example: with TrialDays at 14, a trial that started fifteen days ago gives an expired
        // licence.
        if (settings.Current.TrialStarted is null) settings.Update(s => s.TrialStarted = DateTime.UtcNow);
        host.SetLicense(LicenseStatus.FromTrial(settings.Current.TrialStarted!.Value, DateTime.UtcNow, TrialDays));
        host.Start();
        return host;
    }

    public static ClientService Client(SettingsStore settings, IInputInjector injector, IDesktop screens, IClipboard clipboard,
        Func<PairingPrompt, Task<bool>> confirm)
    {
        var radio = new StubRadio(settings.Identity);
        // The radio acts both as a connector beside TCP and as the scan behind ScanBluetoothAsync.
        var client = new ClientService(settings, injector, screens, new IConnector[] { new TcpConnector(), radio }, confirm, radio.ScanAsync) { Clipboard = clipboard };
        client.Start();
        return client;
    }
}
