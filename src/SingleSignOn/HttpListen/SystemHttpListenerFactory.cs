/*
 * Each CreateHttpListener call returns a new SystemHttpListenerWrapper behind IHttpListener.
 */
using NorveVia.Platform.BL.HttpListen;

namespace NorveVia.Platform.BL.SingleSignOn.HttpListen;

public sealed class SystemHttpListenerFactory : IHttpListenerFactory
{
    public IHttpListener CreateHttpListener() => new SystemHttpListenerWrapper();
}
