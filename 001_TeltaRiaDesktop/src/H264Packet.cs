namespace TeltaRia.Desktop;

/// <summary>One phone-encoded H.264 access unit and the capture boundary needed for sync.</summary>
internal readonly record struct H264Packet(
	byte[] Payload,
	long Sequence,
	long CapturedAtNanos,
	int Width,
	int Height,
	int Rotation,
	bool Configuration,
	bool KeyFrame,
	long Generation = 0,
	bool ResetDecoder = false,
	byte[]? CodecConfiguration = null,
	PhoneBackgroundFrame? PhoneBackground = null);
