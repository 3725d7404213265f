/*
 * Contract for creating listeners; the session asks for one per bind attempt.
 */
namespace NorveVia.Platform.BL.HttpListen;

public interface IHttpListenerFactory
{
    IHttpListener CreateHttpListener();
}
