namespace Norlelio.Core;

/// <summary>
/// The two certificate pins: the current one and its backup.
/// </summary>
public static class ApiCertificatePins
{
	/// <summary>
	/// A const is copied into each assembly that uses it, so changing it needs their rebuild.
	/// </summary>
	public const string Current = "lcuX17oDbmASRgMWJDtvj95OEVW07+u3nkbX6s7Bsic=";
	public const string Backup = "VKp6whQInnHmwV20GFpyIRwr0WnK0gwgg7uvCi/3gb8=";
}
