/*
 * Tests the feedback mail: the text of its body and how that body is escaped into a mailto link.
 */
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class FeedbackTests
{
    [Fact]
    public void BodyNamesTheVersionsAndCameraFormat()
    {
        var body = Feedback.Body(new Version(1, 4, 2, 0), new Version(10, 0, 22631, 0), CameraFormatMode.Compatibility, "Offering Compatibility formats");
        // Only three parts of the app version appear, while the Windows version keeps all four.
        Assert.Contains("TeltaRia 1.4.2", body);
        Assert.Contains("Windows 10.0.22631.0", body);
        Assert.Contains("Camera format: Compatibility (Offering Compatibility formats)", body);
    }

    [Fact]
    public void MailtoLinkEscapesTheBody()
    {
        var body = "Line one & two\r\n#3 100% ?";
        var uri = Feedback.MailtoUri(body);
        Assert.StartsWith("mailto:feedback@teltaria.example?subject=", uri);
        // Takes everything after &body=, so the body must be the last query parameter.
        var query = uri.Substring(uri.IndexOf("&body=", StringComparison.Ordinal) + 6);
        // Space, CR, LF, &, # and ? must all be escaped, and unescaping must give back the body
        // exactly.
        Assert.DoesNotContain(query, character => " \r\n&#?".IndexOf(character) >= 0);
        Assert.Equal(body, Uri.UnescapeDataString(query));
    }
}
