namespace ViewIt3D.Core.Services;

/// <summary>The address the help button opens: the one set in the settings when it is an
/// http(s) address, otherwise the maker's page. Nothing else is ever started.</summary>
public static class HelpLink
{
    public const string Default = "https://hersteller.example/";

    public static string Resolve(string? configured) =>
        Uri.TryCreate(configured?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri.OriginalString
            : new Uri(Default).AbsoluteUri;
}
