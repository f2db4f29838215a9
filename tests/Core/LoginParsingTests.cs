/*
 * Tests the parsing of login links and account tokens. A link is accepted in only two exact
 * shapes: the app's own scheme with host login, or an https link to one fixed host with the path
 * open. It yields its c parameter, which must be a short code from a restricted character set;
 * anything else gives null. Account tokens are checked separately as exactly twelve ASCII letters
 * or digits.
 */
namespace Norlelio.Tests.Core;

public sealed class LoginParsingTests
{
    /// <summary>
    /// Scheme and host compare case-insensitively, a trailing slash on the path is allowed, and
    /// other parameters and a fragment are ignored.
    /// </summary>
    [Theory]
    [InlineData("kupolconnect://login?c=Abc123", "Abc123")]
    [InlineData("KupolConnect://LOGIN/?c=Abc123", "Abc123")]
    [InlineData("https://kupolconnect.com/open?c=Abc123", "Abc123")]
    [InlineData("https://KupolConnect.com/open/?x=1&c=Abc123#frag", "Abc123")]
    // The code is checked after unescaping, and the first c wins.
    [InlineData("kupolconnect://login?c=%41bc", "Abc")]
    [InlineData("kupolconnect://login?c=first&c=second", "first")]
    public void LoginLinkYieldsTheCode(string raw, string code) =>
        Assert.Equal(code, LoginLink.Parse(raw)?.Code);

    /// <summary>
    /// Refused links include those with no scheme, plain http, a host that only begins with the
    /// expected name, an extra path segment, the wrong host for the custom scheme, and foreign
    /// schemes.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("login?c=Abc123")]
    [InlineData("http://kupolconnect.com/open?c=Abc123")]
    [InlineData("https://kupolconnect.com.evil.test/open?c=Abc123")]
    [InlineData("https://kupolconnect.com/app/login?c=Abc123")]
    [InlineData("kupolconnect://open?c=Abc123")]
    [InlineData("otherscheme://login?c=Abc123")]
    // Keys are ordinal and not unescaped; empty, foreign or path-like codes are refused.
    [InlineData("kupolconnect://login?C=Abc123")]
    [InlineData("kupolconnect://login?c")]
    [InlineData("kupolconnect://login?c=")]
    [InlineData("kupolconnect://login?c=..%2Fetc")]
    [InlineData("kupolconnect://login?c=Abc+123")]
    [InlineData("kupolconnect://login?c=%D0%BA%D0%BE%D0%B4")]
    public void LoginLinkRefusesAnythingElse(string raw) => Assert.Null(LoginLink.Parse(raw));

    [Fact]
    public void LoginCodeLengthIsCapped()
    {
        // The cap is inclusive: MaxCodeLength characters pass, and one more fails.
        Assert.NotNull(LoginLink.Parse("kupolconnect://login?c=" + new string('a', LoginLink.MaxCodeLength)));
        Assert.Null(LoginLink.Parse("kupolconnect://login?c=" + new string('a', LoginLink.MaxCodeLength + 1)));
    }

    [Theory]
    [InlineData("Abc123Def456", true)]
    [InlineData("ABCDEFGHIJKL", true)]
    [InlineData(null, false)]
    [InlineData("", false)]
    [InlineData("Abc123Def45", false)]
    [InlineData("Abc123Def4567", false)]
    [InlineData("Abc123-ef456", false)]
    [InlineData("Abc123 Def45", false)]
    [InlineData("Abc123Dеf456", false)] // Cyrillic е
    public void AccountTokenIsTwelveAsciiLettersOrDigits(string? token, bool valid) =>
        Assert.Equal(valid, AccountToken.IsValid(token));
}
