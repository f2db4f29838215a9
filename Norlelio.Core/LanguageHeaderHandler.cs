namespace Norlelio.Core;

/// <summary>Sends the current interface language to the API in X-App-Lang.</summary>
public sealed class LanguageHeaderHandler(Func<string> current) : DelegatingHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Removing first keeps a re-sent request from carrying a stale or second value.
        request.Headers.Remove(ApiTransport.LanguageHeader);
        // The language is read on every request, so a change takes effect on the next call.
        var language = current();
        // A blank language sends no header at all.
        if (!string.IsNullOrWhiteSpace(language))
            request.Headers.TryAddWithoutValidation(ApiTransport.LanguageHeader, language);
        return base.SendAsync(request, cancellationToken);
    }
}
