namespace TeltaRia.Desktop;

/// <summary>The feedback mail: a body with the facts a report needs, and the mailto link that opens it.</summary>
internal static class Feedback
{
    private const string Address = "feedback@teltaria.example";

    /// <summary>
    /// The blank lines at the top are where the user writes; the versions and camera format below
    /// them are plain text the user can read and change before sending.
    /// </summary>
    internal static string Body(Version? app, Version os, CameraFormatMode cameraFormat, string cameraFormatState) =>
        string.Join("\r\n",
            "What did you do, what happened, and which app did you use the camera in?",
            "", "", "",
            $"TeltaRia {app?.ToString(3) ?? "unknown"}",
            $"Windows {os}",
            $"Camera format: {cameraFormat} ({cameraFormatState})");

    /// <summary>Subject and body are percent-escaped, so line breaks, spaces, '&amp;' and '#' survive the link.</summary>
    internal static string MailtoUri(string body) =>
        $"mailto:{Address}?subject={Uri.EscapeDataString("TeltaRia feedback")}&body={Uri.EscapeDataString(body)}";
}
