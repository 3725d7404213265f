/*
 * Adapts System.Net.HttpListenerRequest to IHttpListenerRequest; each property forwards to the
 * wrapped request on every read, with nothing cached.
 */
using System.Collections.Specialized;
using System.Text;
using NorveVia.Platform.BL.HttpListen;
using System.Diagnostics;

namespace NorveVia.Platform.BL.SingleSignOn.HttpListen;

internal sealed class SystemHttpListenerRequestWrapper : IHttpListenerRequest
{
    /// <summary>
    /// Hidden from debugger variable views; its data stays reachable through the forwarding
    /// properties.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private System.Net.HttpListenerRequest wrappedRequest;

    public SystemHttpListenerRequestWrapper(System.Net.HttpListenerRequest request)
    {
        this.wrappedRequest = request;
    }
    public string HttpMethod => wrappedRequest.HttpMethod;
    public Uri Url => wrappedRequest.Url;
    /// <summary>
    /// Hands out the request's own stream, so disposing it, as the session's body reader does,
    /// closes the request body.
    /// </summary>
    public Stream InputStream => wrappedRequest.InputStream;
    public Encoding ContentEncoding => wrappedRequest.ContentEncoding;
    public long ContentLength64 => wrappedRequest.ContentLength64;
    public string ContentType => wrappedRequest.ContentType;
    public NameValueCollection QueryString => wrappedRequest.QueryString;
}
