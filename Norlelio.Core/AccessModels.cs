namespace Norlelio.Core;

/// <summary>The visitor's access level.</summary>
public enum AccessLevel
{
	/// <summary>No access level.</summary>
	None,

	/// <summary>
	/// Order fixes the values: None is 0, the default, Free 1 and Paid 2.
	/// </summary>
	Free,
	Paid,
}
