namespace basictranscription_csharp
{
    /// <summary>What AudioRecorder captures: the microphone, or what the computer plays (loopback).</summary>
    public enum AudioSource
    {
        Microphone,
        System
    }
}
