/*
 * Read-only view of an incoming HTTP request: method, URL, body stream, encoding, length, content
 * type, query.
 */
using System.Collections.Specialized;
using System.Text;

namespace NorveVia.Platform.BL.HttpListen;

public interface IHttpListenerRequest
{
    string HttpMethod { get; }
    Uri Url { get; }
    Stream InputStream { get; }
    Encoding ContentEncoding { get; }
    long ContentLength64 { get; }
    string ContentType { get; }
    NameValueCollection QueryString { get; }
}
