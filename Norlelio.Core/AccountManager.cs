namespace Norlelio.Core;

/// <summary>
/// Общая логика учётки пользователя — поведение, одинаковое в любом клиенте.
/// Каждый клиент (десктоп, и другие поверхности) чает владеть учёткой через
/// этот класс, а куда положить токен — решает сам через <see cref="ITokenStore"/>.
/// Сетевой слой ниже намеренно не знает про хранение.
/// </summary>
public sealed class AccountManager
{
    /// <summary>
    /// The network client knows nothing about storage; every token this class persists goes through
    /// tokenStore.
    /// </summary>
    private readonly ApiClient client;
    private readonly ITokenStore tokenStore;
    private readonly IAccountList? accountList;
    private SupportCache? ownCache;
    private SupportAttachmentStore? ownAttachments;
    private BypassCache? ownBypassCache;

    /// <param name="list">
    /// Учётки, успешно подключённые раньше, — страховка от потерянного в гонке
    /// обновления текущего токена: человек не должен вылетать из всего.
    /// </param>
    public AccountManager(ApiClient api, ITokenStore store, IAccountList? list = null,
        SupportCache? cache = null, SupportAttachmentStore? attachments = null,
        BypassCache? bypassCache = null)
    {
        client = api;
        tokenStore = store;
        accountList = list;
        ownCache = cache;
        ownAttachments = attachments;
        ownBypassCache = bypassCache;
    }

    public Task<string?> GetPublicAddressAsync(CancellationToken ct = default)
        => client.GetPublicAddressAsync(ct);

    /// <summary>
    /// Активная учётка.
    /// </summary>
    public string? Token { get; private set; }

    /// <summary>
    /// Запомненные учётки, активная первой — чтобы переключение не упиралось в
    /// один-единственный токен. Активный может ещё не быть в списке: токен из
    /// старого хранилища вступает в него лишь тогда, когда реально подключается.
    /// </summary>
    public IReadOnlyList<string> Accounts
    {
        get
        {
            // The active token is prepended only when the list lacks it, compared ordinally. With
            // list [B, C] and active A, the result is [A, B, C]. With no list, it is [A] or empty.
            var known = accountList?.Tokens() ?? [];
            // This falls back to the stored token without making it active, so a token from older
            // storage shows up before it is ever used.
            var current = Token ?? tokenStore.Read();
            if (current is null || known.Contains(current, StringComparer.Ordinal))
            {
                return known;
            }
            return [current, .. known];
        }
    }

    /// <summary>
    /// Учётка из хранилища, с гарантированным созданием. Первый запуск её
    /// заводит, повторный — вернёт то же.
    /// </summary>
    public async Task<string> EnsureAccountAsync(CancellationToken ct = default)
    {
        if (Token is null)
        {
            // Only the stored token is read here. A new account is created only when the store is
            // empty too.
            Token = tokenStore.Read();
        }
        if (Token is not null)
        {
            // A stored token with a bad format is still returned, but it is never added to the
            // remembered list.
            if (AccountToken.IsValid(Token))
            {
                accountList?.Remember(Token);
            }
            return Token;
        }
        var fresh = await client.CreateAccountAsync(ct);
        Activate(fresh);
        return fresh;
    }

    /// <summary>
    /// Учётку держит сервер, и он может забыть её сам — переустановка, старое
    /// хранилище, ручная очистка. Тогда создаём заново, обнуляем токен и
    /// сообщаем через <see cref="AccountReset"/>: иначе этот запуск так и
    /// останется без учётки — создание происходит лишь на первом запуске.
    /// </summary>
    public async Task<AccountState> RefreshAsync(CancellationToken ct = default)
    {
        var token = await EnsureAccountAsync(ct);
        try
        {
            // On success this is the whole call. Every other ApiException goes to the caller
            // untouched.
            return await client.GetStateAsync(token, ct);
        }
        catch (ApiException error) when (error.IsUnknownToken)
        {
            // The store is cleared and Token set to null before EnsureAccountAsync runs. Without
            // that, it would hand back the same unknown token instead of creating one.
            tokenStore.Clear();
            accountList?.Forget(token);
            Token = null;
            // Handlers run before the new account exists.
            AccountReset?.Invoke(this, EventArgs.Empty);
            var fresh = await EnsureAccountAsync(ct);
            // If the fresh token also fails, the exception propagates. There is no second retry.
            return await client.GetStateAsync(fresh, ct);
        }
    }

    /// <summary>
    /// Подхватывает готовый токен. Формат проверяем сами и лишь сверяем его с
    /// сервером, чтобы не вводить человека в заблуждение.
    /// </summary>
    public async Task<AccountState> UseAccountAsync(string token, CancellationToken ct = default)
    {
        if (!AccountToken.IsValid(token))
        {
            throw new ArgumentException("Некорректный формат токена: " + token, nameof(token));
        }
        // The token is activated only after the server answers. If this throws, nothing is stored.
        var state = await client.GetStateAsync(token, ct);
        Activate(token);
        return state;
    }

    /// <summary>
    /// Добавляет учётку к уже имеющейся, не заменяя её. Проверяем существование
    /// токена на сервере до сохранения, чтобы не записать заведомый мусор.
    /// </summary>
    public async Task<AccountState> AddAccountAsync(string token, CancellationToken ct = default)
    {
        if (!AccountToken.IsValid(token))
        {
            throw new ArgumentException("Некорректный формат токена: " + token, nameof(token));
        }
        // This uses the existence check rather than the state call. The added token also becomes
        // the active one.
        var state = await client.CheckAccountAsync(token, ct);
        Activate(token);
        return state;
    }

    /// <summary>
    /// Вход по коду из Telegram-бота: бот выдаёт его за владение аккаунтом — вход
    /// без введения токена. Уже запомненные учётки не трогаем.
    /// </summary>
    public async Task<string> ClaimLoginCodeAsync(string code, CancellationToken ct = default)
    {
        // The token comes from the server and gets no local format check before it is activated.
        var token = await client.ClaimLoginCodeAsync(code, ct);
        Activate(token);
        return token;
    }

    /// <summary>
    /// Полное удаление: сервер и сама учётка, и её тариф сгорают безвозвратно.
    /// После этого запуск поведёт себя как у свежего пользователя — учётки нет,
    /// завести можно только новой покупкой. Очищаем поддержку и портал:
    /// следы удалённой учётки.
    /// </summary>
    public async Task DeleteAccountAsync(CancellationToken ct = default)
    {
        // Активной учётки могло не быть, хотя запомненные есть: её заводят заново
        // и сразу удаляют. Так сервер не останется со следом, а мы — без учётки.
        var token = await EnsureAccountAsync(ct);
        // The server delete runs first. If it throws, no local data is cleared.
        await client.DeleteAccountAsync(token, ct);
        // This may switch to the next remembered account. The caches below are then cleared for
        // every account, not just this one.
        ForgetAccount(token);
        Support.Forget();
        // Attachments are dropped by the deleted token, which is no longer active.
        Attachments.Forget(token);
        Bypass.Forget();
    }

    /// <summary>
    /// Created on first use in the app folder unless a cache was passed in. The same applies to
    /// Attachments and Bypass.
    /// </summary>
    private SupportCache Support => ownCache ??= new SupportCache(AppFolder.Path());

    private string? ActiveToken() => Token ?? tokenStore.Read();

    /// <summary>
    /// Последний известный чат с диска — открыть диалог сразу, без запроса.
    /// </summary>
    public SupportChat? CachedSupport()
    {
        var token = ActiveToken();
        return token is null ? null : Support.Read(token);
    }

    /// <summary>
    /// Диалог поддержки. Вернёт null, когда писать ещё не начали: создавать его
    /// впустую нельзя, а без созданного диалога писать сотрудникам не во что.
    /// </summary>
    public async Task<SupportChat?> SupportAsync(CancellationToken ct = default)
    {
        var token = await EnsureAccountAsync(ct);
        var known = Support.Read(token);
        // The cached version is sent so the server can answer null when nothing is newer.
        var payload = await client.GetSupportPayloadAsync(token, known?.Version, ct);
        if (payload is null)
        {
            // This may still be null when no chat was ever cached.
            return known;
        }
        Support.Write(token, payload);
        return SupportMapper.ToChat(payload);
    }

    /// <summary>
    /// Отправить в поддержку. Вложения с доставленного сервером сообщения
    /// ложатся в кэш: свои картинки показываются без скачивания обратно.
    /// </summary>
    public async Task<SupportMessage> SendSupportAsync(string? text, string? clientInfo = null,
        IReadOnlyList<SupportAttachment>? attachments = null, CancellationToken ct = default)
    {
        var token = await EnsureAccountAsync(ct);
        var created = await client.SendSupportAsync(token, text, clientInfo, attachments, ct);
        // Caching is skipped when the server returned nothing or no files were sent.
        if (created is not null && attachments is { Count: > 0 })
        {
            CacheSentAttachments(token, created, attachments);
        }
        return created;
    }

    /// <summary>
    /// Байты вложения поддержки: сначала кэш на диске (показ без сети),
    /// иначе скачивание с сервера — null, если вложения уже нет и там.
    /// </summary>
    public async Task<byte[]?> SupportAttachmentBytesAsync(string attachmentId,
        CancellationToken ct = default)
    {
        var token = ActiveToken();
        if (token is null)
        {
            return null;
        }
        var cached = Attachments.Load(token, attachmentId);
        // An empty cached array counts as a miss and triggers a download.
        if (cached is { Length: > 0 })
        {
            return cached;
        }
        return await Attachments.Download(client, token, attachmentId, ct);
    }

    /// <summary>
    /// Вложение из локального кэша без сети — для показа при офлайне.
    /// </summary>
    public byte[]? CachedSupportAttachmentBytes(string attachmentId)
    {
        var token = ActiveToken();
        return token is null ? null : Attachments.Load(token, attachmentId);
    }

    /// <summary>
    /// Свои картинки сохраняются из уже отправленных байт по совпадению
    /// размера и типа с доставленным вложением.
    /// </summary>
    private void CacheSentAttachments(string token, SupportMessage created,
        IReadOnlyList<SupportAttachment> sent)
    {
        foreach (var info in created.Attachments)
        {
            // Only images are cached locally. Other files are always downloaded.
            if (!info.IsImage)
            {
                continue;
            }
            // Sent files carry no id, so an image is matched by type and size alone. The first
            // sent file that matches wins.
            var match = sent.FirstOrDefault(a => a.ContentType == info.ContentType
                && a.Size == info.Size);
            if (match is not null)
            {
                Attachments.Save(token, info.Id, match.Data);
            }
        }
    }

    private SupportAttachmentStore Attachments
        => ownAttachments ??= new SupportAttachmentStore(AppFolder.Path());

    /// <summary>
    /// Состояние учётки по токену, без подключения к ней: просмотр подписок из списка.
    /// </summary>
    public Task<AccountState> PeekAsync(string token, CancellationToken ct = default)
        => client.GetStateAsync(token, ct);

    private BypassCache Bypass => ownBypassCache ??= new BypassCache(AppFolder.Path());

    /// <summary>
    /// Сверить кэш списка исключений с состоянием учётки. Запрос уходит лишь
    /// тогда, когда хэш списка на сервере отличается от сохранённого; при сбое
    /// остаётся сохранённый список.
    /// </summary>
    public async Task<(string[]? Ranges, string? Hash)> BypassRangesAsync(
        AccountState state, VpnNode? selected, CancellationToken ct = default)
    {
        var token = ActiveToken();
        if (token is null)
        {
            return (null, null);
        }
        // Выбранный узел сам отведёт свои ресурсы на внешний сервер: собственный обход тут не нужен.
        if (BypassRule.IsForced(selected, state.Nodes))
        {
            return (null, state.BypassRangesHash);
        }
        // A missing hash means the server has no list. The cache is not consulted.
        if (state.BypassRangesHash is null)
        {
            return (null, null);
        }
        var cached = Bypass.Read(token);
        // When the hashes match, no request is made.
        if (cached is { Hash: var ownHash } && ownHash == state.BypassRangesHash)
        {
            return (cached.Value.Ranges, ownHash);
        }
        try
        {
            // The cached hash lets the server answer null when the list is unchanged.
            var response = await client.GetBypassRangesAsync(token, cached?.Hash, ct);
            if (response is null)
            {
                return cached is null ? (null, null) : (cached.Value.Ranges, cached.Value.Hash);
            }
            Bypass.Write(token, response.Value.Ranges, response.Value.Hash);
            return (response.Value.Ranges, response.Value.Hash);
        }
        catch (ApiException ex)
        {
            AppJournal.Current.Failure("bypass", "range list not refreshed", ex);
            return cached is null ? (null, null) : (cached.Value.Ranges, cached.Value.Hash);
        }
    }

    /// <summary>
    /// Записать предпочтение обхода на сервер — чтобы другие устройства человека
    /// не переспрашивали его об одном и том же. Узел на ответ не влияет.
    /// </summary>
    public Task SaveBypassPreferenceAsync(bool enabled, CancellationToken ct = default)
    {
        // Unlike the link methods, this never creates an account. It fails with status 0 and the
        // no_account code.
        var token = ActiveToken()
            ?? throw new ApiException("Учётка не заведена", "no_account", 0);
        return client.SetBypassPreferenceAsync(token, enabled, ct);
    }

    /// <summary>
    /// Забыть кэш списка исключений — учётку, к которой он привязан, пора сменить.
    /// </summary>
    public void ForgetBypassCache() => Bypass.Forget();

    /// <summary>
    /// Забыть учётку окончательно: выкинуть из запомненных и, если это была активная,
    /// переключить на другую или очистить вовсе — проверку уже удалённого токена
    /// иначе повесит на каждом запуске, всегда с одним и тем же 404.
    /// </summary>
    public void ForgetAccount(string token)
    {
        // The token is removed first so that the next pick below cannot return it.
        accountList?.Forget(token);
        if (!string.Equals(token, Token ?? tokenStore.Read(), StringComparison.Ordinal))
        {
            return;
        }
        // The first remaining remembered token becomes active.
        var next = (accountList?.Tokens() ?? []).FirstOrDefault();
        if (next is null)
        {
            tokenStore.Clear();
            Token = null;
        }
        else
        {
            Activate(next);
        }
    }

    private void Activate(string token)
    {
        // The store is written before Token changes. A failed write leaves the previous account
        // active.
        tokenStore.Write(token);
        accountList?.Remember(token);
        Token = token;
    }

    /// <summary>
    /// Сервер забыл учётку, и вместо неё заведена новая.
    /// </summary>
    public event EventHandler? AccountReset;

    /// <summary>
    /// Опубликованная версия приложения: клиент сравнивает её со своей и
    /// сообщает человеку, что вышло обновление.
    /// </summary>
    public Task<string?> PublishedVersionAsync(string platform, CancellationToken ct = default)
        => client.GetPublishedVersionAsync(platform, ct);

    /// <summary>
    /// Опубликованный выпуск для указанной платформы.
    /// </summary>
    public Task<PublishedRelease> PublishedReleaseAsync(string platform, CancellationToken ct = default)
        => client.GetPublishedReleaseAsync(platform, ct);

    /// <summary>Ссылка, по которой приложение откроет оплату в браузере.</summary>
    public async Task<string> GetPayLinkAsync(CancellationToken ct = default)
    {
        // Opening payment may create a new account when none exists yet.
        var token = await EnsureAccountAsync(ct);
        return await client.GetPayLinkAsync(token, ct);
    }

    /// <summary>
    /// Личный кабинет на сайте — кнопка «Мои услуги» должна быть доступна в любое время,
    /// поэтому учётка гарантируется, а не требуется уже подключённой.
    /// </summary>
    public async Task<string> GetCabinetLinkAsync(CancellationToken ct = default)
    {
        var token = await EnsureAccountAsync(ct);
        return await client.GetCabinetLinkAsync(token, ct);
    }
}
