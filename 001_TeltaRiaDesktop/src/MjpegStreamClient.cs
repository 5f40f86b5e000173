using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeltaRia.Desktop;

/*
 * The phone protocol (HTTP/1.1 on the phone's port, 4747 by default; stubs/phone speaks the phone side).
 *
 * GET /health, the one request without a pairing code, answers {"service":"teltaria","deviceId":"<guid>"}.
 * Every other request carries the pairing code in the header "X-Pairing-Code: 123456"; a wrong or
 * missing code is refused with 401. Refusals are HTTP statuses with a JSON body {"error":"<message>"}:
 * 400 bad value, 401 pairing code, 404 unknown path, 409 the phone's state forbids it (other lens,
 * stale revision, another background session, image not uploaded, speaker off), 413 image too large,
 * 415 audio format. JSON bodies use the records' camelCase names; lenses are "front"|"back".
 *
 *   GET  /stream?resolution=480p|720p|1080p|4k&fps=24|30|60&camera=front|back&webcam=0|1&microphone=0|1
 *        &speaker=0|1&volume=0..100   applies these settings and answers 200 with the stream below
 *        until either side closes it; a new stream ends the previous one.
 *   POST /camera {"camera":"front"}                     -> CameraState (202 without body: switch pending)
 *   POST /controls {"camera","focus":"auto|locked|refocus"|null,"zoom":number|null} -> CameraControlsState
 *   POST /devices {"webcam","microphone","speaker","volume"} -> DeviceState
 *   POST /audio   body: the PC's sound, Content-Type "audio/L16; rate=48000; channels=2" (16-bit
 *        big-endian PCM), about 100 ms per request while the speaker is on -> 204
 *   POST /background/claim {"sessionId"}                -> PhoneBackgroundState with a new sessionToken
 *   PUT  /background/image?sessionId=<guid>&hash=<sha256 hex>  body: JPEG  -> 204
 *   POST /background/config {"sessionId","revision","enabled","assetHash","view"} -> PhoneBackgroundState
 *   GET  /background?sessionId=<guid>                   -> PhoneBackgroundState
 *
 * The stream is a sequence of messages: u32 body length (big-endian), u8 type, body.
 *   1 H.264 configuration (SPS+PPS, Annex B), 2 H.264 access unit (Annex B), 3 JPEG picture: a picture
 *     header, then the bytes. Header (big-endian): i64 sequence, i64 capturedAtNanos (phone clock),
 *     u16 width, u16 height, u16 rotation (clockwise degrees), u8 flags (1 key frame, 2 background
 *     follows); background: i64 sessionToken, i64 revision, i64 captureGeneration, u8 flags
 *     (1 enabled, 2 composed, 4 safe). A configuration carries the sequence of the picture after it.
 *   4 CameraState JSON, 5 DeviceState JSON: pushed first and whenever the phone's state changes.
 *   6 keep-alive, empty: sent after a second without other messages.
 * A stream that stays silent for 5 s, ends, or breaks is a lost link (recoverable); a refusal is final.
 *
 * Events come from worker threads; Failed is raised at most once.
 */
internal sealed class MjpegStreamClient : IDisposable
{
    private const byte ConfigurationMessage = 1, AccessUnitMessage = 2, JpegMessage = 3,
        CameraStateMessage = 4, DeviceStateMessage = 5;
    private const int MaxMessageBytes = 32 * 1024 * 1024;
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly HttpClient http = new(new HttpClientHandler { UseProxy = false, MaxConnectionsPerServer = 8 })
    { Timeout = Timeout.InfiniteTimeSpan };
    private readonly CancellationTokenSource lifetime = new();
    private readonly H264DecodeBuffer buffer = new();
    private readonly object gate = new();
    private readonly Queue<(long Sequence, long Generation, PhoneBackgroundFrame? Background)> submitted = new();
    private HttpResponseMessage? response;
    private System.Threading.Timer? metricsTimer;
    private CancellationTokenSource? sound;
    private int frameRate = 30;
    private int failed;
    private volatile bool disposed;
    private bool phoneBackgroundExpected;
    private volatile bool softwareDecode;
    // Counters under gate; the Max… gaps and the per-second counts restart with each report.
    private long received, decoded, bytes, decodeTicks, senderGaps, decodeDrops, lastSequence;
    private long lastArrival, lastCapture, lastDecode, lastDelivery, reportedAt;
    private double arrivalGap, captureDelta, decodeGap, deliveryGap;

    /// <summary>JPEG pictures; the handler owns the bitmap.</summary>
    public event Action<Bitmap>? FrameReceived;
    /// <summary>Decoded H.264 pictures in order, with capture and decode time and background metadata.</summary>
    public event Action<DecodedVideoFrame>? VideoFrameReceived;
    /// <summary>About once a second, also while no frames arrive.</summary>
    public event Action<StreamMetrics>? MetricsReported;
    public event Action<CameraState>? CameraStateReceived;
    public event Action<DeviceState>? DeviceStateReceived;
    /// <summary>
    /// The running stream ended: a lost link (end of stream, socket error, 5 s of silence) or a
    /// picture or decoder the stream cannot go on with. Refusals are thrown by the requests instead.
    /// </summary>
    public event Action<Exception>? Failed;

    /// <summary>
    /// Opens the stream with the settings' address, port, pairing code, capture choice and device
    /// toggles, and returns once the phone has accepted it; the stream then runs until Dispose or Failed.
    /// </summary>
    public async Task ConnectAsync(AppSettings settings, CancellationToken cancellation = default)
    {
        frameRate = (int)settings.FrameRate;
        var query = $"/stream?resolution={settings.Resolution.ProtocolValue()}&fps={settings.FrameRate.ProtocolValue()}" +
            $"&camera={settings.Camera.ProtocolValue()}&webcam={Flag(settings.WebcamEnabled)}" +
            $"&microphone={Flag(settings.MicrophoneEnabled)}&speaker={Flag(settings.SpeakerEnabled)}&volume={settings.SpeakerVolume}";
        var capture = settings.SpeakerEnabled ? StartCapture() : null;
        try
        {
            response = await SendAsync(settings, HttpMethod.Get, query, null, cancellation, streaming: true).ConfigureAwait(false);
            var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            if (capture is not null) StartSound(settings, capture);
            reportedAt = Stopwatch.GetTimestamp();
            metricsTimer = new System.Threading.Timer(_ => ReportMetrics(), null, 1000, 1000);
            _ = Task.Run(() => ReceiveAsync(stream));
            _ = Task.Run(DecodeAsync);
        }
        catch
        {
            capture?.Dispose();
            throw;
        }

        static char Flag(bool value) => value ? '1' : '0';
    }

    public async Task<CameraState?> SetCameraAsync(AppSettings settings, CameraLens camera)
        => await RequestAsync<CameraState>(settings, HttpMethod.Post, "/camera", new { camera = camera.ProtocolValue() }).ConfigureAwait(false);

    /// <summary>
    /// Applies the device toggles. The PC's sound capture starts before the phone is asked, so a
    /// capture failure (AudioDriverUnavailableException) leaves the phone as it was; a phone that
    /// keeps its speaker off throws PhoneSpeakerUnavailableException.
    /// </summary>
    public async Task<DeviceState?> ConfigureDevicesAsync(AppSettings settings)
    {
        var capture = settings.SpeakerEnabled && sound is null ? StartCapture() : null;
        DeviceState? state;
        try
        {
            state = await RequestAsync<DeviceState>(settings, HttpMethod.Post, "/devices", new
            {
                webcam = settings.WebcamEnabled, microphone = settings.MicrophoneEnabled,
                speaker = settings.SpeakerEnabled, volume = settings.SpeakerVolume,
            }).ConfigureAwait(false);
        }
        catch
        {
            capture?.Dispose();
            throw;
        }
        if (settings.SpeakerEnabled && state is { Speaker: false })
        {
            capture?.Dispose();
            throw new PhoneSpeakerUnavailableException("The phone cannot play your computer's sound right now.");
        }
        if (!settings.SpeakerEnabled) StopSound();
        else if (capture is not null) StartSound(settings, capture);
        return state;
    }

    public async Task<CameraControlsState> SetPhoneCameraControlsAsync(AppSettings settings, string? focus, double? zoom)
        => await RequestAsync<CameraControlsState>(settings, HttpMethod.Post, "/controls",
            new { camera = settings.Camera.ProtocolValue(), focus, zoom }).ConfigureAwait(false)
            ?? throw new InvalidDataException("The phone did not report its camera controls.");

    /// <summary>
    /// True when nothing the phone sent shows a background still running, so an explicit off
    /// request can be skipped; the expectation starts over either way.
    /// </summary>
    public bool ResetPhoneBackgroundExpectationForExplicitOff()
    {
        lock (gate)
        {
            bool skip = !phoneBackgroundExpected;
            phoneBackgroundExpected = false;
            return skip;
        }
    }

    public Task<PhoneBackgroundState> ClaimPhoneBackgroundSessionAsync(AppSettings settings, Guid session, CancellationToken cancellation)
        => BackgroundAsync(settings, HttpMethod.Post, "/background/claim", new { sessionId = session }, cancellation);

    public async Task UploadPhoneBackgroundImageAsync(AppSettings settings, Guid session, string hash, byte[] image, CancellationToken cancellation)
    {
        var content = new ByteArrayContent(image);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        using var _ = await SendAsync(settings, HttpMethod.Put, $"/background/image?sessionId={session}&hash={Uri.EscapeDataString(hash)}",
            content, cancellation).ConfigureAwait(false);
    }

    public Task<PhoneBackgroundState> ConfigurePhoneBackgroundAsync(AppSettings settings, Guid session, long revision,
        bool enabled, string? hash, PhoneBackgroundView view, CancellationToken cancellation)
        => BackgroundAsync(settings, HttpMethod.Post, "/background/config",
            new { sessionId = session, revision, enabled, assetHash = hash, view }, cancellation);

    public Task<PhoneBackgroundState> ReadPhoneBackgroundStateAsync(AppSettings settings, Guid session, CancellationToken cancellation)
        => BackgroundAsync(settings, HttpMethod.Get, $"/background?sessionId={session}", null, cancellation);

    private async Task<PhoneBackgroundState> BackgroundAsync(AppSettings settings, HttpMethod method, string path,
        object? body, CancellationToken cancellation)
    {
        var state = await RequestAsync<PhoneBackgroundState>(settings, method, path, body, cancellation).ConfigureAwait(false)
            ?? throw new InvalidDataException("The phone did not report its background state.");
        NotePhoneBackground(state.Enabled);
        return state;
    }

    private async Task<T?> RequestAsync<T>(AppSettings settings, HttpMethod method, string path, object? body,
        CancellationToken cancellation = default) where T : class
    {
        using var reply = await SendAsync(settings, method, path,
            body is null ? null : new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json"),
            cancellation).ConfigureAwait(false);
        var text = await reply.Content.ReadAsStringAsync().ConfigureAwait(false);
        return reply.StatusCode == HttpStatusCode.Accepted || text.Length == 0 ? null : JsonSerializer.Deserialize<T>(text, Json);
    }

    /// <summary>
    /// Sends one request with the pairing code. A refusal throws HttpRequestException carrying the
    /// status and the phone's message; no answer within 10 s throws TimeoutException.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(AppSettings settings, HttpMethod method, string path,
        HttpContent? content, CancellationToken cancellation, bool streaming = false)
    {
        using var request = new HttpRequestMessage(method, $"http://{settings.Address}:{settings.Port}{path}") { Content = content };
        request.Headers.Add("X-Pairing-Code", settings.PairingCode);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        deadline.CancelAfter(RequestTimeout);
        HttpResponseMessage reply;
        try
        {
            reply = await http.SendAsync(request, streaming ? HttpCompletionOption.ResponseHeadersRead
                : HttpCompletionOption.ResponseContentRead, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested && !lifetime.IsCancellationRequested)
        {
            throw new TimeoutException("The phone did not answer in time.");
        }
        if (reply.IsSuccessStatusCode) return reply;
        using (reply)
        {
            string message = reply.ReasonPhrase ?? "The phone refused the request.";
            try
            {
                using var answer = JsonDocument.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false));
                message = answer.RootElement.GetProperty("error").GetString() ?? message;
            }
            catch (Exception) { }
            var refusal = new HttpRequestException(reply.StatusCode == HttpStatusCode.Unauthorized
                ? "The phone refused the pairing code. Check the code shown on your phone." : message);
            refusal.Data["StatusCode"] = reply.StatusCode;
            throw refusal;
        }
    }

    private async Task ReceiveAsync(Stream stream)
    {
        var header = new byte[5];
        try
        {
            while (true)
            {
                await ReadExactlyAsync(stream, header).ConfigureAwait(false);
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                if (length is < 0 or > MaxMessageBytes) throw new InvalidDataException("The phone sent an oversized message.");
                var body = new byte[length];
                await ReadExactlyAsync(stream, body).ConfigureAwait(false);
                lock (gate) bytes += header.Length + length;
                switch (header[4])
                {
                    case ConfigurationMessage or AccessUnitMessage:
                        var packet = ReadPicture(body, header[4] == ConfigurationMessage);
                        if (packet.Configuration) buffer.EnqueueConfiguration(packet);
                        else await buffer.EnqueueFrameAsync(packet, lifetime.Token).ConfigureAwait(false);
                        break;
                    case JpegMessage:
                        DecodeJpeg(ReadPicture(body, false));
                        break;
                    case CameraStateMessage:
                        var camera = JsonSerializer.Deserialize<CameraState>(body, Json)!;
                        NotePhoneBackground(camera.Background?.Enabled == true);
                        CameraStateReceived?.Invoke(camera);
                        break;
                    case DeviceStateMessage:
                        DeviceStateReceived?.Invoke(JsonSerializer.Deserialize<DeviceState>(body, Json)!);
                        break;
                    // 6 is the keep-alive; later message types are skipped.
                }
            }
        }
        catch (Exception error)
        {
            Fail(error);
        }
        finally
        {
            buffer.Complete();
        }
    }

    /// <summary>Reads a picture header and updates the arrival, capture and sequence figures.</summary>
    private H264Packet ReadPicture(byte[] body, bool configuration)
    {
        var span = body.AsSpan();
        if (span.Length < 23) throw new InvalidDataException("The phone sent a truncated picture.");
        long sequence = BinaryPrimitives.ReadInt64BigEndian(span), captured = BinaryPrimitives.ReadInt64BigEndian(span[8..]);
        byte flags = span[22];
        PhoneBackgroundFrame? background = null;
        int offset = 23;
        if ((flags & 2) != 0)
        {
            if (span.Length < 48) throw new InvalidDataException("The phone sent a truncated picture.");
            byte bits = span[47];
            background = new PhoneBackgroundFrame(BinaryPrimitives.ReadInt64BigEndian(span[23..]), BinaryPrimitives.ReadInt64BigEndian(span[31..]),
                BinaryPrimitives.ReadInt64BigEndian(span[39..]), (bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0);
            offset = 48;
            NotePhoneBackground(background.Enabled);
        }
        if (!configuration)
        {
            long now = Stopwatch.GetTimestamp();
            lock (gate)
            {
                received++;
                if (lastSequence > 0 && sequence > lastSequence + 1) senderGaps += sequence - lastSequence - 1;
                if (lastArrival != 0) arrivalGap = Math.Max(arrivalGap, Stopwatch.GetElapsedTime(lastArrival, now).TotalMilliseconds);
                if (lastCapture != 0) captureDelta = Math.Max(captureDelta, (captured - lastCapture) / 1_000_000.0);
                (lastSequence, lastArrival, lastCapture) = (sequence, now, captured);
            }
        }
        return new H264Packet(body.AsSpan(offset).ToArray(), sequence, captured, BinaryPrimitives.ReadUInt16BigEndian(span[16..]),
            BinaryPrimitives.ReadUInt16BigEndian(span[18..]), BinaryPrimitives.ReadUInt16BigEndian(span[20..]),
            configuration, (flags & 1) != 0, PhoneBackground: background);
    }

    private void DecodeJpeg(H264Packet picture)
    {
        long started = Stopwatch.GetTimestamp();
        Bitmap bitmap;
        using (var image = Image.FromStream(new MemoryStream(picture.Payload)))
            bitmap = new Bitmap(image);
        bitmap.RotateFlip(picture.Rotation switch
        {
            90 => RotateFlipType.Rotate90FlipNone, 180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone,
        });
        Delivered(started);
        if (disposed) bitmap.Dispose();
        else FrameReceived?.Invoke(bitmap);
    }

    /// <summary>
    /// Decodes queued access units in order. A configuration or resync starts a fresh decoder; a
    /// picture that fails to decode drops to software decoding and waits for the next key frame.
    /// </summary>
    private async Task DecodeAsync()
    {
        IH264FrameDecoder? decoder = null;
        (int Width, int Height) size = default;
        try
        {
            while (await buffer.Reader.WaitToReadAsync(lifetime.Token).ConfigureAwait(false))
            {
                while (buffer.Reader.TryRead(out var packet))
                {
                    if (packet.ResetDecoder)
                    {
                        if (decoder is null || packet.Configuration || size != (packet.Width, packet.Height))
                        {
                            decoder?.Dispose();
                            decoder = null;
                            if (packet.CodecConfiguration is not { Length: > 0 } configuration) continue;
                            decoder = new MediaFoundationH264Decoder(packet.Width, packet.Height, frameRate, configuration, !softwareDecode);
                            size = (packet.Width, packet.Height);
                        }
                        else decoder.Reset();
                        lock (gate) submitted.Clear();
                    }
                    if (packet.Configuration || decoder is null) continue;
                    long started = Stopwatch.GetTimestamp();
                    IReadOnlyList<DecodedVideoFrame> frames;
                    lock (gate) submitted.Enqueue((packet.Sequence, packet.Generation, packet.PhoneBackground));
                    try
                    {
                        frames = decoder.Decode(packet.Payload, packet.Sequence, packet.CapturedAtNanos, packet.Rotation, packet.KeyFrame);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        softwareDecode = true;
                        decoder.Dispose();
                        decoder = null;
                        lock (gate) { decodeDrops++; submitted.Clear(); }
                        buffer.RequestKeyFrameResync();
                        continue;
                    }
                    foreach (var frame in frames)
                    {
                        (long Sequence, long Generation, PhoneBackgroundFrame? Background) source = default;
                        lock (gate)
                            while (submitted.Count > 0 && submitted.Peek().Sequence <= frame.Sequence) source = submitted.Dequeue();
                        Delivered(started);
                        if (disposed) return;
                        VideoFrameReceived?.Invoke(frame with
                        {
                            PhoneBackground = source.Sequence == frame.Sequence ? source.Background : null,
                            DecodedAt = Stopwatch.GetTimestamp(),
                            SourceGeneration = source.Generation,
                        });
                    }
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Fail(error);
        }
        finally
        {
            decoder?.Dispose();
        }
    }

    private void Delivered(long started)
    {
        long now = Stopwatch.GetTimestamp();
        lock (gate)
        {
            decoded++;
            decodeTicks += now - started;
            if (lastDecode != 0) decodeGap = Math.Max(decodeGap, Stopwatch.GetElapsedTime(lastDecode, started).TotalMilliseconds);
            if (lastDelivery != 0) deliveryGap = Math.Max(deliveryGap, Stopwatch.GetElapsedTime(lastDelivery, now).TotalMilliseconds);
            (lastDecode, lastDelivery) = (started, now);
        }
    }

    private void ReportMetrics()
    {
        if (disposed) return;
        var (compressedDrops, resyncs, awaitingKeyFrame) = buffer.ReadMetrics();
        StreamMetrics metrics;
        long now = Stopwatch.GetTimestamp();
        lock (gate)
        {
            double seconds = Math.Max(Stopwatch.GetElapsedTime(reportedAt, now).TotalSeconds, 0.001);
            metrics = new StreamMetrics(received / seconds, decoded / seconds, bytes * 8 / seconds / 1_000_000,
                senderGaps + compressedDrops + decodeDrops,
                decoded == 0 ? 0 : decodeTicks * 1000.0 / Stopwatch.Frequency / decoded,
                new StreamPipelineMetrics(arrivalGap, captureDelta, decodeGap, deliveryGap, senderGaps, compressedDrops,
                    resyncs, awaitingKeyFrame, decodeDrops, softwareDecode),
                now);
            received = decoded = bytes = decodeTicks = 0;
            arrivalGap = captureDelta = decodeGap = deliveryGap = 0;
            reportedAt = now;
        }
        MetricsReported?.Invoke(metrics);
    }

    private void NotePhoneBackground(bool enabled)
    {
        if (enabled) lock (gate) phoneBackgroundExpected = true;
    }

    private static SystemSoundCapture StartCapture()
    {
        try { return new SystemSoundCapture(); }
        catch (Exception error)
        {
            throw new AudioDriverUnavailableException("Your computer's sound output cannot be captured: " + error.Message, error);
        }
    }

    /// <summary>
    /// Sends the captured sound to the phone until the speaker is turned off. A refused or failed
    /// upload ends it: the stream reports a lost link, and the phone's device state a speaker it
    /// turned off.
    /// </summary>
    private void StartSound(AppSettings settings, SystemSoundCapture capture)
    {
        StopSound();
        var stop = sound = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        _ = Task.Run(async () =>
        {
            using var _ = capture;
            try
            {
                while (true)
                {
                    var content = new ByteArrayContent(await capture.ReadAsync(stop.Token).ConfigureAwait(false));
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(
                        $"audio/L16; rate={SystemSoundCapture.SampleRate}; channels={SystemSoundCapture.Channels}");
                    using var reply = await SendAsync(settings, HttpMethod.Post, "/audio", content, stop.Token).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
            finally { Interlocked.CompareExchange(ref sound, null, stop); }
        });
    }

    private void StopSound()
    {
        sound?.Cancel();
        sound = null;
    }

    private async Task ReadExactlyAsync(Stream stream, byte[] target)
    {
        for (int offset = 0; offset < target.Length;)
        {
            using var silence = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            var read = stream.ReadAsync(target, offset, target.Length - offset, lifetime.Token);
            if (await Task.WhenAny(read, Task.Delay(SilenceLimit, silence.Token)).ConfigureAwait(false) != read)
                throw new TimeoutException("The phone stopped sending video.");
            silence.Cancel();
            int count = await read.ConfigureAwait(false);
            if (count == 0) throw new EndOfStreamException("The phone closed the connection.");
            offset += count;
        }
    }

    private void Fail(Exception error)
    {
        if (disposed || Interlocked.Exchange(ref failed, 1) != 0) return;
        Failed?.Invoke(error);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        StopSound();
        metricsTimer?.Dispose();
        response?.Dispose();
        buffer.Complete();
        http.Dispose();
    }
}
