/*
 * Holds the launcher's repository, channel and API address with their defaults. Validate rejects a
 * repository not written as owner/name from letters, digits and the allowed punctuation (a null
 * one counts as empty), any channel other than playtest, and any address that is not absolute http
 * or https.
 */
using System.Text.RegularExpressions;

namespace Elterix.Launcher;

internal sealed class LauncherConfig
{
    public string Repository { get; set; } = "Quabetec/-Elterix";
    public string Channel { get; set; } = "playtest";
    public string ApiAddress { get; set; } = "https://api.github.com/";

    internal void Validate()
    {
        if (!Regex.IsMatch(Repository ?? "", @"\A[A-Za-z0-9-]+/[A-Za-z0-9._-]+\z"))
            throw new InvalidDataException("config.json: repository must be written as owner/name.");
        if (Channel != "playtest")
            throw new InvalidDataException("config.json: the only channel is playtest.");
        if (!Uri.TryCreate(ApiAddress, UriKind.Absolute, out var address) || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("config.json: apiAddress must be an absolute http or https address.");
    }
}
