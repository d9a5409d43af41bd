namespace Settlings.Client.Core;

/// <summary>How a client reconnects after a dropped link.</summary>
public sealed record ReconnectPolicy(int FirstDelayMs = 500, int MaxDelayMs = 8000, int MaxAttempts = int.MaxValue);
