/*
 * Implements the background transport by forwarding each call to the matching MjpegStreamClient
 * method, passing the stored AppSettings first and every other argument unchanged. It holds no
 * state beyond the two references given to its constructor.
 */
namespace TeltaRia.Desktop;

internal sealed class PhoneBackgroundTransport : IPhoneBackgroundTransport
{
    private readonly MjpegStreamClient client;
    private readonly AppSettings settings;
    public PhoneBackgroundTransport(MjpegStreamClient client, AppSettings settings)
    { this.client = client; this.settings = settings; }
    public Task<PhoneBackgroundState> ClaimAsync(Guid session, CancellationToken token)
        => client.ClaimPhoneBackgroundSessionAsync(settings, session, token);
    public Task UploadAsync(Guid session, string hash, byte[] image, CancellationToken token)
        => client.UploadPhoneBackgroundImageAsync(settings, session, hash, image, token);
    /// <summary>
    /// The revision, enabled flag, optional hash and view go through untouched, so any validation
    /// happens inside the client.
    /// </summary>
    public Task<PhoneBackgroundState> ConfigureAsync(Guid session, long revision,
        bool enabled, string? hash, PhoneBackgroundView view, CancellationToken token)
        => client.ConfigurePhoneBackgroundAsync(settings, session, revision, enabled, hash, view, token);
    public Task<PhoneBackgroundState> ReadAsync(Guid session, CancellationToken token)
        => client.ReadPhoneBackgroundStateAsync(settings, session, token);
}
