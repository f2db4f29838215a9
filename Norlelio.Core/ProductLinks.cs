namespace Norlelio.Core;

/// <summary>
/// Presentation registry: product URLs OUT of the protocol, where
/// the Android host keeps them — hardcoding the site address inside the
/// protocol was a mistake. The same read also disqualifies
/// any integration that would require the server to know its own public
/// address.
/// </summary>
/// <remarks>
/// Android: paths in <c>app/.../data/ProductLinks.kt</c> — keep lockstep.
/// </remarks>
public static class ProductLinks
{
    /// <summary>The privacy policy — the ONLY outgoing link on login.</summary>
    public const string PrivacyPolicy = "https://product-site.example/privacy";

    /// <summary>The site's fixed downloads page (proxy /download).</summary>
    public const string Download = "https://product-site.example/download";
}
