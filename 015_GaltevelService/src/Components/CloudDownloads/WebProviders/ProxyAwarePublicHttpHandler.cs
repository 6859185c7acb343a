using System.Net;

namespace Galtevel.Service.Components.CloudDownloads.WebProviders;

/// <summary>
/// The primary handler of the clients that read public links: it goes through the given proxy,
/// sends no cookies, and only sends requests whose URL the allowed test accepts (any URL without
/// one). It follows redirects itself, so every hop passes the same test; a redirect turns the
/// request into a GET as browsers do (303, and 301/302 after a POST) unless the method is to be
/// kept. Handlers for fixed metadata endpoints follow no redirects.
/// </summary>
public sealed class ProxyAwarePublicHttpHandler : DelegatingHandler
{
    private const int MaxRedirects = 10;
    private readonly Func<Uri, bool> _allowed;
    private readonly bool _followRedirects;
    private readonly bool _preserveMethodAcrossRedirects;

    public ProxyAwarePublicHttpHandler(IWebProxy proxy, Func<Uri, bool>? allowed = null,
        bool preserveMethodAcrossRedirects = false)
        : this(proxy, allowed ?? (_ => true), true, preserveMethodAcrossRedirects)
    {
    }

    private ProxyAwarePublicHttpHandler(IWebProxy proxy, Func<Uri, bool> allowed, bool followRedirects,
        bool preserveMethodAcrossRedirects)
        : base(new SocketsHttpHandler
        {
            Proxy = proxy, UseProxy = true, UseCookies = false, AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All
        })
    {
        _allowed = allowed;
        _followRedirects = followRedirects;
        _preserveMethodAcrossRedirects = preserveMethodAcrossRedirects;
    }

    public static ProxyAwarePublicHttpHandler ForFixedMetadataEndpoints(IWebProxy proxy, Func<Uri, bool> allowed) =>
        new(proxy, allowed, false, false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        for (var hop = 0;; hop++)
        {
            if (!_allowed(request.RequestUri!))
                throw new HttpRequestException($"Requests to {request.RequestUri!.GetLeftPart(UriPartial.Path)} are not allowed.");
            var response = await base.SendAsync(request, cancellationToken);
            var status = (int) response.StatusCode;
            if (!_followRedirects || hop == MaxRedirects || response.Headers.Location is not { } location ||
                status is not (301 or 302 or 303 or 307 or 308))
                return response;

            response.Dispose();
            var toGet = !_preserveMethodAcrossRedirects &&
                        (status == 303 && request.Method != HttpMethod.Head ||
                         status is 301 or 302 && request.Method == HttpMethod.Post);
            var next = new HttpRequestMessage(toGet ? HttpMethod.Get : request.Method,
                new Uri(request.RequestUri!, location)) {Content = toGet ? null : request.Content};
            foreach (var header in request.Headers)
                next.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request = next;
        }
    }
}
