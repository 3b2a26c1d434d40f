namespace OneMouse.Core;

/// <summary>Who we are on the wire — stable device id + display name.</summary>
public sealed record Identity(Guid DeviceId, string Name);

/// <summary>Someone discovered on the network.</summary>
public sealed record PeerInfo(Guid DeviceId, string Name, bool IsHost);

/// <summary>Shown to the user while pairing: a 6-digit code to compare on both screens.</summary>
public sealed record PairingPrompt(PeerInfo Peer, string Code);
