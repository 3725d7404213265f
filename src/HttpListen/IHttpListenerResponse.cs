/*
 * Writable view of an HTTP response: status, content type, length, body stream, closing.
 */
namespace NorveVia.Platform.BL.HttpListen;

public interface IHttpListenerResponse
{
    int StatusCode { get; set; }
    string ContentType { get; set; }
    long ContentLength64 { get; set; }
    Stream OutputStream { get; }

    void Close();
}
