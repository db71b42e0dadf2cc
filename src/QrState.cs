namespace basictranscription_csharp;

/// <summary>The state a <see cref="QrView"/> slate shows. No window of the program sets one yet, so
/// it names no states.</summary>
public enum QrState
{
}
