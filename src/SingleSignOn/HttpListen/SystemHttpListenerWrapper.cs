/*
 * Wraps one System.Net.HttpListener, created together with the wrapper, behind IHttpListener;
 * calls forward directly and each accepted context comes back as a new
 * SystemHttpListenerContextWrapper.
 */
using NorveVia.Platform.BL.HttpListen;
using System.Net;

namespace NorveVia.Platform.BL.SingleSignOn.HttpListen;

internal sealed class SystemHttpListenerWrapper : IHttpListener
{
    private readonly HttpListener _listener = new HttpListener();

    public void AddPrefix(string urlPrefix)
        => _listener.Prefixes.Add(urlPrefix);

    /// <summary>
    /// The inner listener is passed as async state; callers only see the callback.
    /// </summary>
    public IAsyncResult BeginGetContext(AsyncCallback callback)
        => _listener.BeginGetContext(callback, _listener);

    public void Close()
        => _listener.Close();

    public IHttpListenerContext EndGetContext(IAsyncResult asyncResult)
        => new SystemHttpListenerContextWrapper(_listener.EndGetContext(asyncResult));

    public void Start()
        => _listener.Start();
}
