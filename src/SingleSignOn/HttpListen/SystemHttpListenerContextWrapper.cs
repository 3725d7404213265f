/*
 * Adapts a System.Net HttpListenerContext to IHttpListenerContext, wrapping its request and
 * response once in the constructor so both properties keep returning the same wrapper objects.
 */
using System.Net;
using NorveVia.Platform.BL.HttpListen;

namespace NorveVia.Platform.BL.SingleSignOn.HttpListen;

internal sealed class SystemHttpListenerContextWrapper : IHttpListenerContext
{
    public SystemHttpListenerContextWrapper(HttpListenerContext wrappedContext)
    {
        Response = new SystemHttpListenerResponseWrapper(wrappedContext.Response);
        Request = new SystemHttpListenerRequestWrapper(wrappedContext.Request);
    }

    public IHttpListenerResponse Response { get; }

    public IHttpListenerRequest Request { get; }
}
