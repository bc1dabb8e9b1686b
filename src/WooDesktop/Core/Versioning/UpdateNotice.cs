/*
 * Immutable holder for three strings (a latest version, a message and a URL), each defaulting to
 * empty.
 */
namespace WooDesktop.Core.Versioning;

public sealed class UpdateNotice
{
    public string LatestVersion { get; init; } = "";
    public string Message { get; init; } = "";
    public string Url { get; init; } = "";
}
