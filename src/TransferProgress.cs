namespace OneMouse.Core;

/// <summary>
/// Live state of one whole-file transfer, reported to the UI. A "file" offer is one transfer; a folder
/// or selection is a series of files, and the batch aborts on the first failure (no resume) — so one
/// card covers them all. The UI keys its card by <see cref="Session.Peer"/>, not this record's id.
/// </summary>
public sealed record TransferProgress(
    Guid Peer,
    string PeerName,
    bool Sending,
    int Files,
    long Done,
    long Total,
    bool Finished,
    string? Error = null,
    IReadOnlyList<string>? Saved = null)
{
    /// <summary>
    /// With no total the fraction reads 0 until finished, then 1; otherwise it is clamped, so Done
    /// 500 of Total 400 shows 1.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : (Finished ? 1 : 0);
}
