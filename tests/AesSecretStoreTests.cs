/*
 * Checks the token store and account list against real files in a temporary folder that Dispose
 * deletes. A token must survive into a fresh instance, never appear as plain text and read as null
 * once cleared; the list must order, deduplicate and cap; and a damaged file or a lost key must
 * read as null instead of throwing.
 */
namespace Norlelio.Tests;

public sealed class AesSecretStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norlelio-aes").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void TokenRoundTripsEncryptedAndClears()
    {
        var path = Path.Combine(_dir, "account.bin");
        var store = new AesSecretTokenStore(path);
        Assert.Null(store.Read());

        store.Write("Abc123Def456");
        Assert.Equal("Abc123Def456", new AesSecretTokenStore(path).Read());
        // A fresh instance on the same path proves the token came from disk; the plain-text check
        // looks for its first six characters.
        Assert.DoesNotContain("Abc123", File.ReadAllText(path));

        store.Clear();
        Assert.Null(store.Read());
    }

    [Fact]
    public void AccountListKeepsMostRecentFirstAndForgets()
    {
        var list = new AesSecretAccountList(Path.Combine(_dir, "accounts.bin"));
        list.Remember("first1234567");
        list.Remember("second123456");
        list.Remember("first1234567");
        list.Remember("   ");
        // Remembering first again moves it back ahead of second, and the blank token is never
        // stored.
        Assert.Equal(["first1234567", "second123456"], list.Tokens());

        // Cap + 2 new tokens overflow the list, so only the newest Cap stay, with the last one
        // (index Cap + 1) at the front.
        for (var i = 0; i < AesSecretAccountList.Cap + 2; i++) list.Remember($"token{i:D7}");
        Assert.Equal(AesSecretAccountList.Cap, list.Tokens().Count);
        Assert.Equal($"token{AesSecretAccountList.Cap + 1:D7}", list.Tokens()[0]);

        list.Forget(list.Tokens()[0]);
        Assert.Equal(AesSecretAccountList.Cap - 1, list.Tokens().Count);
    }

    [Fact]
    public void DamagedFileOrLostKeyReadsAsEmpty()
    {
        var path = Path.Combine(_dir, "account.bin");
        var store = new AesSecretTokenStore(path);
        store.Write("Abc123Def456");
        var bytes = File.ReadAllBytes(path);
        // Flipping every bit of the last byte damages the stored data without changing the file's
        // length.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Null(store.Read());

        store.Write("Abc123Def456");
        // The test expects the key to sit beside the file as secret.key; once that file is gone,
        // the saved token must read as null.
        File.Delete(Path.Combine(_dir, "secret.key"));
        Assert.Null(store.Read());
        // A three-byte file must also read as null.
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Null(store.Read());
    }
}
