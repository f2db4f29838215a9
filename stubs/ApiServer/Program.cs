// Stand-in for the product's HTTP API server: the client's /api routes, written from the client's calls,
// plus a few /operator routes (not part of the client's API) for tries and tests. State lives in memory.
using System.Net;
using System.Text.Json.Serialization;
using ApiServer;

var builder = WebApplication.CreateBuilder(args);
var settings = builder.Configuration.GetSection("Stand").Get<StandSettings>() ?? new StandSettings();
builder.Services.AddSingleton(settings);
builder.Services.AddSingleton<Store>();
builder.Services.AddHostedService<NodeListener>();
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull);
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);

var app = builder.Build();
var store = app.Services.GetRequiredService<Store>();

// A body or query the handler cannot read answers in the API's error shape instead of an empty 400.
app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (BadHttpRequestException) when (!ctx.Response.HasStarted)
    {
        await Errors.Of(ctx, "bad_request").ExecuteAsync(ctx);
    }
});

// ---- client API: no token ----

app.MapPost("/api/app/account", () => Results.Ok(new { token = store.Create().Token }));

app.MapPost("/api/app/login/claim", (HttpContext ctx, ClaimRequest body) =>
    store.Claim(body.Code) is { } token ? Results.Ok(new { token })
    : Errors.Of(ctx, "unknown_code"));

app.MapGet("/api/whoami", (HttpContext ctx) => Results.Ok(new { ip = Plain(ctx.Connection.RemoteIpAddress)?.ToString() }));

app.MapGet("/api/download", () => Results.Ok(settings.Download));

// ---- client API: X-App-Token picks the account ----

var api = app.MapGroup("/api/app").AddEndpointFilter(AccountFilter(ctx => ctx.Request.Headers["X-App-Token"].ToString()));

api.MapGet("/state", (HttpContext ctx) => Results.Ok(store.StateOf(Me(ctx))));
api.MapPost("/account/check", (HttpContext ctx) => Results.Ok(store.StateOf(Me(ctx))));

api.MapGet("/bypass/ranges", (string? since) => Results.Ok(since == store.BypassHash
    ? new { unchanged = true }
    : (object)new { hash = store.BypassHash, ranges = settings.BypassRanges }));

api.MapPut("/bypass/preference", (HttpContext ctx, PreferenceRequest body) =>
{
    store.SetBypass(Me(ctx), body.IsEnabled);
    return Results.NoContent();
});

api.MapGet("/support", (HttpContext ctx, string? since) => Results.Ok(store.Chat(Me(ctx), since, Errors.Lang(ctx))));

api.MapPost("/support", (HttpContext ctx, SupportRequest body) =>
{
    var (message, error) = store.Post(Me(ctx), body.Text, body.ClientInfo, body.Attachments);
    return error is null ? Results.Ok(message) : Errors.Of(ctx, error);
});

api.MapGet("/support/attachments/{id}", (HttpContext ctx, string id) =>
    store.FindAttachment(Me(ctx), id) is { } a
        ? Results.Ok(new { name = a.Name, contentType = a.ContentType, dataBase64 = Convert.ToBase64String(a.Data) })
        : Errors.Of(ctx, "not_found"));

api.MapPost("/telegram/code", (HttpContext ctx) =>
{
    if (Me(ctx).Access == "blocked") return Errors.Of(ctx, "cannot_pay");
    var code = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
    return Results.Ok(new
    {
        link = $"https://t.me/{settings.PayBot}?start={code}", code,
        expiresAt = DateTimeOffset.UtcNow.AddMinutes(settings.PayCodeMinutes)
    });
});

api.MapPost("/cabinet/link", () => Results.Ok(new { url = settings.CabinetUrl }));

// ---- operator side (not the client's API) ----

app.MapPost("/operator/accounts", () => Results.Ok(new { token = store.Create().Token }));

var op = app.MapGroup("/operator/accounts/{token}")
    .AddEndpointFilter(AccountFilter(ctx => ctx.Request.RouteValues["token"] as string));

op.MapGet("", (HttpContext ctx) => Results.Ok(store.OperatorView(Me(ctx))));
op.MapPost("/login-code", (HttpContext ctx) => Results.Ok(store.IssueLoginCode(Me(ctx))));

op.MapPost("/messages", (HttpContext ctx, OperatorMessage body) =>
    body.Author is "operator" or "announcement" && !string.IsNullOrWhiteSpace(body.Body)
        ? Results.Ok(store.Reply(Me(ctx), body.Author, body.Body, body.AuthorName))
        : Errors.Of(ctx, "bad_request"));

op.MapPut("/access", (HttpContext ctx, OperatorAccess body) =>
{
    if (body.Access is not ("free" or "paid" or "expired" or "blocked")) return Errors.Of(ctx, "bad_request");
    store.SetAccess(Me(ctx), body.Access, body.PlanName, body.PlanCode, body.ExpiresAt, body.Days);
    return Results.Ok(store.StateOf(Me(ctx)));
});

op.MapPut("/trial", (HttpContext ctx, OperatorTrial body) =>
{
    store.SetTrial(Me(ctx), body.Used, body.Quota);
    return Results.Ok(store.StateOf(Me(ctx)));
});

app.MapFallback((HttpContext ctx) => Errors.Of(ctx, "not_found"));

app.Run();

// Finds the account by token and hands it to the handler; an unknown token answers unknown_token (404).
Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> AccountFilter(
    Func<HttpContext, string?> tokenOf) => async (context, next) =>
{
    var ctx = context.HttpContext;
    if (store.Find(tokenOf(ctx)) is not { } account) return Errors.Of(ctx, "unknown_token");
    ctx.Items[typeof(Account)] = account;
    return await next(context);
};

static Account Me(HttpContext ctx) => (Account)ctx.Items[typeof(Account)]!;

static IPAddress? Plain(IPAddress? address) => address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address;

internal sealed record ClaimRequest(string? Code);
internal sealed record PreferenceRequest(bool IsEnabled);
internal sealed record SupportRequest(string? Text, string? ClientInfo, PostedAttachment[]? Attachments);
internal sealed record OperatorMessage(string? Author, string? Body, string? AuthorName);
internal sealed record OperatorAccess(string? Access, string? PlanName, string? PlanCode, DateTimeOffset? ExpiresAt, int? Days);
internal sealed record OperatorTrial(long? Used, long? Quota);
