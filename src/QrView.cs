namespace basictranscription_csharp;

/// <summary>One truthful state of the sign-in slate. Immutable.</summary>
public sealed record QrView(QrState State, string? Link, string? Code, string Message);
