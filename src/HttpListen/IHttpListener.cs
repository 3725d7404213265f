/*
 * Abstraction over an HTTP listener: add prefixes, start, accept requests asynchronously, close.
 */
namespace NorveVia.Platform.BL.HttpListen;

public interface IHttpListener
{
    void AddPrefix(string urlPrefix);
    void Start();
    IAsyncResult BeginGetContext(AsyncCallback callback);
    IHttpListenerContext EndGetContext(IAsyncResult asyncResult);
    void Close();
}
