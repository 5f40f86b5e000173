namespace TeltaRia.Desktop;

/// <summary>The PC's sound output cannot be captured, so the phone speaker gets nothing to play.</summary>
internal sealed class AudioDriverUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The phone declined to play the PC's sound.</summary>
internal sealed class PhoneSpeakerUnavailableException(string message) : Exception(message);
