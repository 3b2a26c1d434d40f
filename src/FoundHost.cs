using System;

namespace OneMouse.Core;

/// <summary>How a caller sees a host found on the network.</summary>
public sealed record FoundHost(Guid Id, string Name, string Transport, string Address, string? BluetoothAddress = null);
