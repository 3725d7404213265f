/*
 * One accepted HTTP exchange, giving access to its request and response.
 */
namespace NorveVia.Platform.BL.HttpListen;

public interface IHttpListenerContext
{
    IHttpListenerResponse Response { get; }
    IHttpListenerRequest Request { get; }
}
