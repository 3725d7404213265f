/*
 * Adapts System.Net.HttpListenerResponse to IHttpListenerResponse. The public properties are
 * read-only, while the setters exist only as explicit interface members, so status, content type
 * and length can be assigned only through an IHttpListenerResponse reference, which is how the
 * session writes them.
 */
using NorveVia.Platform.BL.HttpListen;
using System.Diagnostics;

namespace NorveVia.Platform.BL.SingleSignOn.HttpListen;

internal sealed class SystemHttpListenerResponseWrapper : IHttpListenerResponse
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private System.Net.HttpListenerResponse wrappedResponse;

    public SystemHttpListenerResponseWrapper(System.Net.HttpListenerResponse response)
    {
        wrappedResponse = response;
    }

    public int StatusCode => wrappedResponse.StatusCode;

    public string ContentType => wrappedResponse.ContentType;

    public long ContentLength64 => wrappedResponse.ContentLength64;

    public Stream OutputStream => wrappedResponse.OutputStream;

    /// <summary>
    /// These explicit members read and write the wrapped response directly, with no copy kept.
    /// </summary>
    int IHttpListenerResponse.StatusCode { get => wrappedResponse.StatusCode; set => wrappedResponse.StatusCode = value; }
    string IHttpListenerResponse.ContentType { get => wrappedResponse.ContentType; set => wrappedResponse.ContentType = value; }
    long IHttpListenerResponse.ContentLength64 { get => wrappedResponse.ContentLength64; set => wrappedResponse.ContentLength64 = value; }

    public void Close() => wrappedResponse.Close();
}
