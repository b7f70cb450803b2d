/*
 * Holds the launcher's fixed colour palette and some shared helpers. One builds flat buttons in a
 * primary or secondary style, one loads bitmaps from resources embedded in the assembly, and one
 * opens web addresses in the default browser.
 */
using System.Diagnostics;

namespace Elterix.Launcher;

internal static class LauncherStyle
{
    internal static readonly Color Navy = Color.FromArgb(12, 22, 41), Surface = Color.FromArgb(27, 41, 66), Ivory = Color.FromArgb(244, 239, 226),
        Slate = Color.FromArgb(140, 154, 176), Cyan = Color.FromArgb(0, 200, 230);

    internal static Button Button(string text, bool primary)
    {
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Height = 40, Padding = new Padding(12, 4, 12, 4), Margin = new Padding(0, 8, 10, 0),
            BackColor = primary ? Cyan : Surface, ForeColor = primary ? Navy : Ivory, Cursor = Cursors.Hand };
        button.FlatAppearance.BorderColor = primary ? Cyan : Slate;
        return button;
    }

    internal static Bitmap Embedded(string name)
    {
        // A missing resource becomes a FileNotFoundException that names it, instead of a null
        // stream.
        using var stream = typeof(LauncherStyle).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Missing launcher resource.", name);
        using var image = Image.FromStream(stream);
        // The image is copied into a new Bitmap so that the stream and the decoded image can be
        // disposed. An Image made by FromStream needs its stream kept open.
        return new Bitmap(image);
    }

    internal static Bitmap VisibleLogo() => Embedded("logo.png");

    internal static void Browser(string url)
    {
        // Only absolute http or https addresses are handed to the shell. Anything else is ignored
        // without an error.
        if (Uri.TryCreate(url, UriKind.Absolute, out var address) && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps))
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
    }
}
