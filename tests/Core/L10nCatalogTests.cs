/*
 * Checks the bundled string catalogs against the source code. A regex scan of the app's .cs and
 * .axaml files collects every key passed literally to L.Get, L.Format or L.Plural or used as
 * Strings[key], and every offered language must define them all. The Russian catalog is the
 * reference: each language must hold the same keys with the same sorted placeholders. The plural
 * test switches the process-wide language and restores it in a finally block.
 */
using System.Text.RegularExpressions;
using Norlelio.Core.L10n;

namespace Norlelio.Tests.Core;

/// <summary>The shipped catalogs against the keys the code names, in every language the code offers.</summary>
public sealed partial class L10nCatalogTests
{
    [Fact]
    public void EveryLanguageHasEveryKeyTheCodeNamesWithTheSamePlaceholders()
    {
        var (plain, formatted) = KeysInCode();
        // A floor of more than 80 keys catches a scan that silently matches almost nothing.
        Assert.True(plain.Count + formatted.Count > 80, "the key scan found too few keys");
        var ru = Catalog("ru");
        foreach (var language in Localization.Languages)
        {
            var catalog = Catalog(language);
            var missing = plain.Concat(formatted).Where(k => !catalog.ContainsKey(k)).ToList();
            Assert.True(missing.Count == 0, $"{language} lacks: {string.Join(", ", missing)}");
            // Every Russian key must also exist in this catalog. A key found only in this catalog
            // fails on the ru[key] lookup below, so in effect the key sets must match.
            Assert.Empty(ru.Keys.Except(catalog.Keys));
            foreach (var (key, text) in catalog)
                Assert.True(Placeholders(text).SequenceEqual(Placeholders(ru[key])), $"{language} {key}: {text}");
        }
        // Keys used only through Get must hold plain text, and keys used only through Format must
        // have placeholders. Keys used both ways are not checked by either rule.
        Assert.All(plain.Except(formatted), k => Assert.Empty(Placeholders(ru[k])));
        Assert.All(formatted.Except(plain), k => Assert.NotEmpty(Placeholders(ru[k])));
    }

    [Fact]
    public void PluralFormsFollowEachLanguagesRule()
    {
        // Choose changes shared state, so the previous language is restored in finally even when
        // an assertion fails.
        var previous = Localization.Current;
        try
        {
            Localization.Choose("ru");
            Assert.Equal(["ещё 1 день", "ещё 3 дня", "ещё 5 дней", "ещё 21 день"],
                new long[] { 1, 3, 5, 21 }.Select(n => L.Plural("plural.days.left", n)));
            Localization.Choose("en");
            Assert.Equal(["1 day left", "2 days left"], new long[] { 1, 2 }.Select(n => L.Plural("plural.days.left", n)));
            Localization.Choose("pt-BR");
            // Portuguese puts 0 in the singular form.
            Assert.Equal(["0 dia restante", "2 dias restantes"], new long[] { 0, 2 }.Select(n => L.Plural("plural.days.left", n)));
            Localization.Choose("zh-Hans");
            Assert.Equal("剩余 1 天", L.Plural("plural.days.left", 1));
        }
        finally
        {
            Localization.Choose(previous);
        }
    }

    private static Dictionary<string, string> Catalog(string language)
    {
        // Catalogs are embedded resources named after their language. A missing resource gives a
        // null stream, which fails the NotNull check before any parsing.
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"Norlelio.Core.L10n.{language}.strings");
        Assert.NotNull(stream);
        return StringsFile.ParseStrings(new StreamReader(stream).ReadToEnd());
    }

    private static List<string> Placeholders(string text) =>
        PlaceholderPattern().Matches(text).Select(m => m.Value.Replace("d", "@").Replace("i", "@")).Order().ToList();

    /// <summary>Keys named literally in the four parts: through L.Get/Format/Plural and the view's Strings[key].</summary>
    private static (HashSet<string> Plain, HashSet<string> Formatted) KeysInCode()
    {
        // Walks up from the test binary folder to the folder that holds the solution file.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Norlelio.slnx"))) root = root.Parent!;
        var (plain, formatted) = (new HashSet<string>(), new HashSet<string>());
        // Only .cs and .axaml files under the listed project folders are scanned, and their bin
        // and obj output is skipped.
        foreach (var file in Directory.EnumerateFiles(root.FullName, "*.*", SearchOption.AllDirectories)
                     .Where(f => Regex.IsMatch(f, @"/(Norlelio\.(App|Core|Vpn)|VeltaRex)/(?!bin/|obj/).*\.(cs|axaml)$")))
        {
            foreach (Match m in KeyPattern().Matches(File.ReadAllText(file)))
                (m.Groups["call"].Value is "Format" or "Plural" ? formatted : plain).Add(m.Groups["key"].Value);
        }
        // Plural keys are taken out of formatted. A key named only through Plural is then in
        // neither set and is not checked for presence.
        formatted.RemoveWhere(k => k.StartsWith("plural."));
        return (plain, formatted);
    }

    /// <summary>
    /// A key starts with a lowercase letter and has at least one dot, as in main.action.connect.
    /// After Strings[ a quote is optional, and the key ends at a closing quote or bracket.
    /// </summary>
    [GeneratedRegex("""(?:\bL\.(?<call>Get|Format|Plural)\(\s*"|Strings\["?)(?<key>[a-z][a-z0-9_]*(?:\.[a-z0-9_]+)+)["\]]""")]
    private static partial Regex KeyPattern();

    /// <summary>
    /// Matches %@, %d, %i and %f with an optional n$ position and an optional l flag, as in %2$@ or
    /// %ld.
    /// </summary>
    [GeneratedRegex(@"%(?:\d+\$)?l?[@dif]")]
    private static partial Regex PlaceholderPattern();
}
