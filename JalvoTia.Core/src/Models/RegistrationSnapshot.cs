namespace JalvoTia.Core.Models;

/// <summary>
/// A lightweight, immutable registration state for polling / display purposes.
/// Carries no secrets — safe to log and pass across layers.
/// </summary>
public sealed record RegistrationSnapshot(RegistrationStatus Status, string Detail)
{
    /// <summary>The "no registration context" snapshot (Disconnected, empty detail).</summary>
    public static RegistrationSnapshot Disconnected { get; } =
        new(RegistrationStatus.Disconnected, string.Empty);
}
