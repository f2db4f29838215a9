namespace Norlelio.Core;

/// <summary>
/// The kind of notice shown in the banner.
/// </summary>
public enum BannerKind
{
	/// <summary>Something went wrong and the visitor has something to do.</summary>
	Error,

	/// <summary>This computer cannot reach its own network at all.</summary>
	NoNetwork,

	/// <summary>The connection went away mid-way; the page reconnects on its own when it comes back.</summary>
	Reconnecting,
}
