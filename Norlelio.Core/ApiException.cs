/*
 * Carries an API error code and an HTTP status that defaults to zero. The flags compare exact
 * strings and status 429.
 */
namespace Norlelio.Core;

public sealed class ApiException(string message, string code, int statusCode = 0) : Exception(message)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;

    public bool IsUnknownToken => Code == "unknown_token";
    public bool IsUnknownCode => Code == "unknown_code";
    public bool IsRateLimited => StatusCode == 429;
}
