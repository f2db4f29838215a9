using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>
/// Клиент API с закреплением сертификата: SocketsHttpHandler проверяет
/// сертификат на каждом TLS-рукопожатии нового соединения. Запасное подключение
/// по заданным адресам обходит только сломанный DNS/TCP-путь и использует то же
/// закреплённое имя.
/// </summary>
public static class ApiTransport
{
    /// Заголовки, по которым сервер различает клиентов в логе.
    public const string PlatformHeader = "X-App-Platform";
    public const string FeaturesHeader = "X-App-Features";
    /// Язык текстов сервера в ответах: одно значение на все запросы, поэтому
    /// задаётся у клиента, а не в каждом вызове.
    public const string LanguageHeader = "X-App-Lang";
    public const string FeatureAnnouncements = "announcements";
    /// Клиент умеет передавать ручное решение по обходу.
    public const string FeatureBypassToggle = "bypass-toggle";

    /// <summary>
    /// Used when the caller passes no timeout. HttpClient.Timeout covers the whole send through the
    /// handler chain, so every failover attempt of one request shares these 20 seconds.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    public static HttpClient Create(IReadOnlyList<Uri> endpoints, CertificatePinning pinning,
        TimeSpan? timeout = null,
        string? platform = null, string? features = null)
        => Create(endpoints, pinning, out _, timeout, platform, features);

    /// <param name="connections">
    /// Соединения клиента; возвращаются наружу, чтобы их можно было обновить
    /// по сетевому событию. </param>
    public static HttpClient Create(
        IReadOnlyList<Uri> endpoints,
        CertificatePinning pinning,
        out ApiConnections connections,
        TimeSpan? timeout = null,
        string? platform = null,
        string? features = null,
        Func<IReadOnlyList<IPAddress>>? fallbackAddresses = null)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(pinning);
        if (endpoints.Count == 0)
        {
            throw new ArgumentException("Нужен хотя бы один адрес", nameof(endpoints));
        }

        // The handler is built by a factory so ApiConnections can create new ones later. Every
        // instance gets the same pinning callback, so a rebuilt pool still checks the pin.
        connections = new ApiConnections(() => new SocketsHttpHandler
        {
            ConnectCallback = fallbackAddresses is null
                ? null
                : (context, ct) => ApiFallbackConnect.ConnectAsync(
                    context.DnsEndPoint, fallbackAddresses, ct),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AutomaticDecompression = DecompressionMethods.All,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback =
                    (_, certificate, chain, errors) =>
                        pinning.Validate(certificate, chain, errors),
            },
        });
        var failover = new ApiEndpointFailover(endpoints, connections);
        // The language is read through the delegate on each request, so switching language applies
        // without a new client.
        var client = new HttpClient(new LanguageHeaderHandler(() => Localization.Current)
        {
            InnerHandler = failover,
        })
        {
            // Relative request paths resolve against the first endpoint.
            BaseAddress = endpoints[0],
            Timeout = timeout ?? DefaultTimeout,
        };
        // A blank platform or features value adds no header rather than an empty one.
        if (!string.IsNullOrWhiteSpace(platform))
        {
            client.DefaultRequestHeaders.Add(PlatformHeader, platform);
        }

        if (!string.IsNullOrWhiteSpace(features))
        {
            client.DefaultRequestHeaders.Add(FeaturesHeader, features);
        }

        return client;
    }
}
