/*
 * Tests the localization building blocks on inline inputs instead of the bundled catalogs. It
 * covers the .strings parser, the plural-dictionary parser, the printf-style formatter and the
 * plural category rule for each language. Each case shows which syntax is kept, dropped or left as
 * written. Russian is the culture used where number formatting must differ from the invariant
 * culture.
 */
using System.Globalization;
using Norlelio.Core.L10n;

namespace Norlelio.Tests.Core;

public sealed class L10nTests
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru");

    [Fact]
    public void StringsFileReadsEntriesEscapesAndComments()
    {
        // The sample mixes valid entries with malformed ones: a key with no value before the next
        // key, an unquoted value, and a string that is never closed.
        const string text = """
            /* header */
            "greet" = "Hi \"you\"\n\\";   // trailing comment
            "tab"="a\tb";
            "dup" = "first";
            "dup" = "second";
            "Dup" = "upper";
            "orphan" "kept" = "yes";
            "bare" = value;
            "url" = "https://x/y";
            "broken" = "never closed;
            """;
        var entries = StringsFile.ParseStrings(text);

        // Only quoted key = quoted value pairs survive, and a later duplicate overrides an earlier
        // one. Keys are case-sensitive, a dangling key gives way to the key that follows it, and
        // // inside a quoted value is not a comment.
        Assert.Equal(new Dictionary<string, string>
        {
            ["greet"] = "Hi \"you\"\n\\",
            ["tab"] = "a\tb",
            ["dup"] = "second",
            ["Dup"] = "upper",
            ["kept"] = "yes",
            ["url"] = "https://x/y",
        }, entries);
    }

    [Fact]
    public void StringsDictYieldsFormsWithoutMetadata()
    {
        // The sample holds one plural entry with metadata keys and three forms, a plain string
        // entry, and a dict with nothing but metadata.
        const string xml = """
            <?xml version="1.0" encoding="UTF-8"?>
            <plist version="1.0"><dict>
              <key>days</key><dict>
                <key>NSStringLocalizedFormatKey</key><string>%#@d@</string>
                <key>d</key><dict>
                  <key>NSStringFormatSpecTypeKey</key><string>NSStringPluralRuleType</string>
                  <key>NSStringFormatValueTypeKey</key><string>d</string>
                  <key>one</key><string>%d день</string>
                  <key>few</key><string>%d дня</string>
                  <key>many</key><string>%d дней</string>
                </dict>
              </dict>
              <key>plain</key><string>not a plural</string>
              <key>empty</key><dict><key>NSStringLocalizedFormatKey</key><string>x</string></dict>
            </dict></plist>
            """;
        var plurals = StringsFile.ParsePlurals(xml);

        // Only dicts that hold plural forms produce an entry. The format key and the spec-type and
        // value-type keys are stripped, which leaves a map from category to text.
        Assert.Equal(["days"], plurals.Keys);
        Assert.Equal(new Dictionary<string, string> { ["one"] = "%d день", ["few"] = "%d дня", ["many"] = "%d дней" },
            plurals["days"]);
        // Truncated XML gives an empty result rather than an exception.
        Assert.Empty(StringsFile.ParsePlurals("<plist><dict>"));
    }

    [Fact]
    public void PrintfSubstitutesNumberedAndPlainPlaceholders()
    {
        // Numbered placeholders index the arguments from 1, whatever their order in the text.
        Assert.Equal("b then a", Printf.Format("%2$@ then %1$@", Ru, "a", "b"));
        // Numbered references leave the plain counter alone.
        Assert.Equal("b a", Printf.Format("%2$@ %@", Ru, "a", "b"));
        // %% becomes a literal %, and the l flag is accepted, so %ld takes the long 7.
        Assert.Equal("5% of 7", Printf.Format("%d%% of %ld", Ru, 5, 7L));
        // %f uses the given culture's decimal separator: a comma for Russian, a dot for the
        // invariant culture.
        Assert.Equal("1,5", Printf.Format("%f", Ru, 1.5));
        Assert.Equal("1.5", Printf.Format("%f", CultureInfo.InvariantCulture, 1.5));

        // What cannot be substituted stays as written.
        Assert.Equal("100%%", Printf.Format("100%%", Ru));
        // A reference past the last argument stays as written while the rest is substituted. The
        // same holds for a plain placeholder beyond the arguments, an unknown conversion such as
        // %s, and a trailing % or %1$ with no conversion.
        Assert.Equal("x and %3$@", Printf.Format("%1$@ and %3$@", Ru, "x"));
        Assert.Equal("x %@", Printf.Format("%@ %@", Ru, "x"));
        Assert.Equal("%s x", Printf.Format("%s %@", Ru, "x"));
        Assert.Equal("x %1$", Printf.Format("%@ %1$", Ru, "x"));
        Assert.Equal("x %", Printf.Format("%@ %", Ru, "x"));
    }

    /// <summary>
    /// In Russian, 1, 21 and 101 are one; numbers ending in 2 to 4 are few, except those ending in
    /// 12 to 14 (102 is few, 112 is many); the rest, including 0, are many, and negatives follow
    /// their absolute value. Portuguese treats 0 and 1 as one, English treats 1 and -1 as one, and
    /// Chinese has only other.
    /// </summary>
    [Theory]
    [InlineData("ru", new long[] { 1, 21, 101, -1 }, Plurals.One)]
    [InlineData("ru", new long[] { 2, 4, 34, 102 }, Plurals.Few)]
    [InlineData("ru", new long[] { 0, 5, 11, 12, 14, 112, -5 }, Plurals.Many)]
    [InlineData("pt-BR", new long[] { 0, 1 }, Plurals.One)]
    [InlineData("pt-BR", new long[] { 2, 21 }, Plurals.Other)]
    [InlineData("en", new long[] { 1, -1 }, Plurals.One)]
    [InlineData("en", new long[] { 0, 2, 21 }, Plurals.Other)]
    [InlineData("zh-Hans", new long[] { 0, 1, 2 }, Plurals.Other)]
    public void PluralCategoryFollowsLanguageRule(string language, long[] counts, string category) =>
        Assert.All(counts, n => Assert.Equal(category, Plurals.Category(language, n)));
}
