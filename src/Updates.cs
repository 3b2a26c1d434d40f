using System.Text.Json;
using System.Text.Json.Serialization;

namespace OneMouse.Core;

/// <summary>What we're telling people about the release they already have.</summary>
/// <remarks>
/// Deliberately not per-platform: the same list every system draws from, each of
/// which notices the items its own audience has. Three copies of a changelog
/// drift; one of them doesn't.
/// </remarks>
public sealed class ReleaseInfo
{
    [JsonPropertyName("version")]    public string       Version   { get; set; } = "";
    [JsonPropertyName("released")]   public string?      Released  { get; set; }
    [JsonPropertyName("notes")]      public List<string> Notes     { get; set; } = new();

    /// <summary>Address of the page for this version. Empty on the dev build.</summary>
    [JsonPropertyName("url")]        public string?      Url       { get; set; }

    /// <summary>More than what's in Notes is wrong — say so.</summary>
    [JsonPropertyName("important")]  public bool         Important { get; set; }
}

public static class Updates
{
    /// <summary>
    /// Is <paramref name="latest"/> later than <paramref name="current"/>? Both
    /// are "2.0" or "v2.0" or "2.0.1". False on anything either side can't read,
    /// which includes RELEASE.txt's empty first line during development.
    /// </summary>
    public static bool IsNewer(string latest, string current) =>
        Version.TryParse(Pad(latest), out var a) &&
        Version.TryParse(Pad(current), out var b) &&
        a > b;

    /// <summary>
    /// Parts left out compare lower, so "2.0.1" beats "2.0", and "2.0.0" also counts as newer than
    /// "2.0".
    /// </summary>
    private static string Pad(string v)
    {
        // A null becomes empty, and surrounding spaces and any leading v or V are dropped, so "
        // v2.0 " reads as 2.0.
        v = (v ?? "").Trim().TrimStart('v', 'V');
        // Version.TryParse needs at least two parts, so "2" becomes "2.0"; "2.0.1" is left alone.
        return v.Split('.').Length == 1 ? v + ".0" : v;
    }
}

/// <summary>Source-generated rather than reflective.</summary>
[JsonSerializable(typeof(ReleaseInfo))]
public partial class ReleaseJson : JsonSerializerContext
{
}
