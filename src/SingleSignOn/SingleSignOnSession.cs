/*
 * Runs one browser-based single sign-on exchange. The constructor binds a loopback HTTP listener
 * on the first usable port, reserving the URL when a plain bind fails, waits for a single request,
 * builds the sign-in URL for either OpenID or the legacy protocol and opens it in the default
 * browser. ListenerCallback parses the reply, answers the browser with an HTML stub and reports a
 * token or an error code. Because _callback is taken and cleared under _criticalSection on every
 * path, the callback is notified at most once.
 */
using NorveVia.Platform.BL.Contracts.SingleSignOn;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NorveVia.Platform.BL.HtmlStubGeneration;
using NorveVia.Platform.BL.HttpListen;
using NorveVia.UI.Core.Services;
using NorveVia.UI.Core.Services.SingleSignOn;
using NorveVia.UI.Framework.Guards;
using NorveVia.UI.Framework.Log;
using NorveVia.UI.Core.Ucp;

namespace NorveVia.Platform.BL.SingleSignOn;

public sealed class SingleSignOnSession<TResultCode> : ISingleSignOnSession
    where TResultCode : struct
{
    /// <summary>
    /// Expected OpenID state, set while building the sign-in URL and compared with the posted
    /// state; stays empty in legacy mode.
    /// </summary>
    private string _currentState = "";
    /// <summary>
    /// Held by both ListenerCallback and CancelLogin while they take the callback.
    /// </summary>
    private readonly object _criticalSection = new object();

    /// <summary>
    /// Not readonly: set to null once used, so later paths notify nobody.
    /// </summary>
    private ISingleSignOnCallback _callback;
    private readonly IdentityProviderId _identityProviderId;

    private readonly IHttpListener _httpListener;
    private readonly IUserUrlReservationGuardWrapper _urlGuard;
    private readonly IUcpResultCode<TResultCode> _resultCode;
    private readonly IHttpListenerFactory _httpListenerFactory;
    private readonly IHtmlStubGeneratorFactory<TResultCode> _htmlStubGeneratorFactory;

    private ComponentTracer Tracer { get; } = ComponentTracer.Get("SingleSignOn");

    private readonly bool _isKsde;
    private readonly bool _isReleaseMode;
    private readonly bool _isOpenIdSingleSignOnEnabled;

    /// <summary>
    /// All work happens here: on return the listener is live and the browser launched; throws
    /// GuardException when no port binds.
    /// </summary>
    public SingleSignOnSession(
        SingleSignOnSettings settings,
        IUcpResultCode<TResultCode> resultCode,
        IHttpListenerFactory httpListenerFactory,
        IHtmlStubGeneratorFactory<TResultCode> htmlStubGeneratorFactory,
        ISingleSignOnCallback callback,
        IUserUrlReservationManagerWrapper urlReservationManager,
        IProcessStarter processStarter)
    {
        Guard.ArgumentIsNotNull(callback);
        Guard.ArgumentIsNotNull(resultCode);
        Guard.ArgumentIsNotNull(httpListenerFactory);
        Guard.ArgumentIsNotNull(htmlStubGeneratorFactory);

        _identityProviderId = settings.PproviderId;
        _callback = callback;
        _resultCode = resultCode;
        _isKsde = settings.IsKsde;
        _isReleaseMode = settings.IsReleaseMode;
        _isOpenIdSingleSignOnEnabled = settings.IsOpenIdSingleSignOnEnabled;

        _httpListenerFactory = httpListenerFactory;
        _htmlStubGeneratorFactory = htmlStubGeneratorFactory;

        GetListener(
            settings.ListenerPorts,
            urlReservationManager,
            out _urlGuard,
            out _httpListener,
            out string uri);

        Tracer.TraceInformation($"Selected redirect url [{uri}]");

        ListeningAddress = new Uri(uri);
        // Only one BeginGetContext is issued, so the session handles just the first request that
        // arrives; listening starts before the browser is launched below.
        _httpListener.BeginGetContext(ListenerCallback);

        // In OpenID mode this also sets _currentState, which the reply must echo.
        string parameters = GetRequestParameters(settings, uri);

        // OpenID parameters start with '?', so they replace only the base URL's query; legacy
        // parameters are a relative path, so a base ending in '/' gets the provider segment
        // appended, otherwise its last segment is replaced.
        Uri url = new Uri(new Uri(settings.SsoUisUrl), parameters);

        Tracer.TraceInformation($"Starting browser with url [{url}]");

        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = url.ToString(),

            UseShellExecute = true
        };
        processStarter.StartProcess(info);
    }

    public Uri ListeningAddress { get; }

    /// <summary>
    /// The callback is swapped out under the lock, so if a reply is being handled this waits and
    /// then finds it already cleared; only a still-pending login is reported as OperationCanceled,
    /// outside the lock.
    /// </summary>
    public void CancelLogin()
    {
        Tracer.TraceInformation("Cancelling operation");
        ISingleSignOnCallback callback = null;
        lock (_criticalSection)
        {
            callback = _callback;
            _callback = null;
        }
        CloseListenerSafe();
        callback?.OnLoginError(_resultCode.Cast(_resultCode.OperationCanceled));
    }

    /// <summary>
    /// Cancels any pending login first, so the listener is closed before the URL reservation, if
    /// one was made, is released.
    /// </summary>
    public void Dispose()
    {
        CancelLogin();
        _urlGuard?.Dispose();
    }

    /// <summary>
    /// Holds the lock for the whole exchange, including writing and closing the response. A POST is
    /// parsed as the provider's reply; any other method is treated as a failure whose reason comes
    /// from the query string. Any exception, such as a state mismatch or malformed body, ends as
    /// SsoUnexpected.
    /// </summary>
    private void ListenerCallback(IAsyncResult asyncResult)
    {
        lock (_criticalSection)
        {
            Tracer.TraceInformation("Received request");

            // Stays null if EndGetContext throws, for example after the listener was closed; then
            // no page is written and only a still-set callback hears SsoUnexpected.
            IHttpListenerResponse currentResponse = null;
            try
            {
                IHttpListenerContext context = _httpListener.EndGetContext(asyncResult);
                var request = context.Request;
                currentResponse = context.Response;
                Tracer.TraceInformation($"Received {context.Request.HttpMethod} request for {request.Url}");
                if (context.Request.HttpMethod.Equals("POST", StringComparison.InvariantCultureIgnoreCase))
                {
                    ParseDataFromRequest(request, out string token, out string failureReason);
                    if (failureReason != null)
                        ResponseWithFailure(currentResponse, _resultCode.ConvertUisFailureReason(failureReason));
                    else
                        ResponseWithSuccess(currentResponse, token);
                }
                else
                {
                    // A missing parameter gives null, which converts to SsoUnexpected; a GET with
                    // error=AuthFailed in OpenID mode reports SsoAuthFailed.
                    ResponseWithFailure(currentResponse, _resultCode.ConvertUisFailureReason(request.QueryString[GetFailureReasonParameterName()]));
                }
            }
            catch (Exception x)
            {
                Tracer.TraceError($"Exception processing request: {x}, response is valid {currentResponse != null}");
                ResponseWithFailure(currentResponse, _resultCode.SsoUnexpected);
            }
        }
    }

    private string GetFailureReasonParameterName() => _isOpenIdSingleSignOnEnabled ? "error" : "failureReason";

    private void ParseDataFromRequest(IHttpListenerRequest request, out string token, out string failureReason)
    {
        // Assigned first because the legacy branch never sets it; the OpenID branch overwrites it.
        failureReason = null;
        if (_isOpenIdSingleSignOnEnabled)
            ParseDataFromOpenIdRequest(request, out token, out failureReason);
        else 
            ParseDataFromLegacyRequest(request, out token);
    }

    /// <summary>
    /// The body is split on '&amp;' and each pair on '='. An empty body or a pair without '='
    /// throws IndexOutOfRangeException, a repeated key throws in ToDictionary, and a missing state
    /// or id_token throws KeyNotFoundException; the caller maps all of these to SsoUnexpected.
    /// </summary>
    private void ParseDataFromOpenIdRequest(IHttpListenerRequest request, out string token, out string failureReason)
    {
        var parameters = GetRequestBodyAsString(request).Split('&')
            .ToDictionary(c => c.Split('=')[0], c => UnescapeUriString(c.Split('=')[1]));
        var responseState = parameters["state"];
        // Checked before the error field, so a failure reply with a wrong state reports
        // SsoUnexpected, not its own reason.
        if (responseState != _currentState)
        {
            throw new Exception("Invalid state: " + responseState);
        }
        token = null;
        if (parameters.TryGetValue(GetFailureReasonParameterName(), out failureReason))
            return;
        string uisToken = parameters["id_token"];
        if (string.IsNullOrEmpty(uisToken))
        {
            throw new Exception("Token is empty");
        }

        // The token gets a fixed prefix here; the legacy path passes its token unprefixed.
        token = "KlUisTokenJwt:" + uisToken;
    }

    /// <summary>
    /// Only form-encoded bodies are accepted; a null ContentType fails too, because null != true.
    /// </summary>
    private void ParseDataFromLegacyRequest(IHttpListenerRequest request, out string token)
    {
        if (request.ContentType?.Equals("application/x-www-form-urlencoded", StringComparison.InvariantCultureIgnoreCase) != true)
        {
            throw new Exception("Unexpected ContentType [" + request.ContentType + "]");
        }

        var parameters = GetRequestBodyAsString(request).Split('&')
            .ToDictionary(c => c.Split('=')[0], c => UnescapeUriString(c.Split('=')[1]));

        token = parameters["wresult"];
        if (string.IsNullOrEmpty(token))
        {
            throw new Exception("Token is empty");
        }
    }

    /// <summary>
    /// Closes the response, then blocks for three seconds; as this runs inside ListenerCallback,
    /// the lock stays held meanwhile. Only HttpListenerException is caught.
    /// </summary>
    private void CloseResponseSafe(IHttpListenerResponse response)
    {
        try
        {
            response?.Close();
            Thread.Sleep(3000);
        }
        catch (HttpListenerException x)
        {
            Tracer.TraceWarning($"Couldn't send the response to client: {x}");
        }
    }

    private void CloseListenerSafe()
    {
        try
        {
            _httpListener.Close();
        }
        catch (Exception x)
        {
            Tracer.TraceWarning($"Exception closing listener: {x}");
        }
    }

    private string GetRequestBodyAsString(IHttpListenerRequest request)
    {
        // With no body the listener supplies Stream.Null; the empty string then makes the parsers
        // throw, ending as SsoUnexpected.
        if (request.InputStream == Stream.Null)
        {
            return "";
        }

        using Stream stream = request.InputStream;
        using StreamReader reader = new StreamReader(stream, request.ContentEncoding);
        var body = reader.ReadToEnd();

        // In release mode the body, which carries the token, is logged as <hidden>.
        Tracer.TraceDebug($"Client data content length {request.ContentLength64}, body {(_isReleaseMode ? "<hidden>" : body)}");
        return body;
    }

    /// <summary>
    /// Headers are set before the first write, and the length is the UTF-8 byte count: a
    /// 10-character page with one 'é' is 11 bytes. Write errors are traced and swallowed; the
    /// finally block always closes the response.
    /// </summary>
    private void WriteResponse(IHttpListenerResponse response, int status, string html)
    {
        try
        {
            response.StatusCode = status;
            response.ContentType = "text/html";

            byte[] data = Encoding.UTF8.GetBytes(html);

            response.ContentLength64 = data.Length;

            Stream outputStream = response.OutputStream;
            outputStream.Write(data, 0, data.Length);
            outputStream.Close();
        }
        catch (Exception x)
        {
            Tracer.TraceError($"Exception writing response: {x}");
        }
        finally
        {
            CloseResponseSafe(response);
        }
    }

    /// <summary>
    /// Uses status 500 for every failure code, then takes and clears the callback; relies on the
    /// caller holding _criticalSection. A null response means only the callback is notified.
    /// </summary>
    private void ResponseWithFailure(IHttpListenerResponse response, TResultCode code)
    {
        if (response != null)
        {
            IHtmlStubGenerator<TResultCode> htmlGenerator = _htmlStubGeneratorFactory.CreateHtmlStubGenerator(_identityProviderId, _isKsde);
            string responseHtml = htmlGenerator.GenerateAuthenticationFailureStub(code);
            WriteResponse(response, (int)HttpStatusCode.InternalServerError, responseHtml);
        }

        ISingleSignOnCallback callback = _callback;
        _callback = null;
        callback?.OnLoginError( _resultCode.Cast(code));
    }

    private void ResponseWithSuccess(IHttpListenerResponse response, string uisToken)
    {
        IHtmlStubGenerator<TResultCode> htmlGenerator = _htmlStubGeneratorFactory.CreateHtmlStubGenerator(_identityProviderId, _isKsde);
        string responseHtml = htmlGenerator.GenerateAuthenticationSuccessStub();
        WriteResponse(response, (int)HttpStatusCode.OK, responseHtml);
        ISingleSignOnCallback callback = _callback;
        _callback = null;
        callback?.OnLoginSuccess(uisToken);
    }

    /// <summary>
    /// A fresh listener per attempt; on failure it is closed but still returned through
    /// httpListener, so callers ignore it when this returns false.
    /// </summary>
    private bool TryBindListenerOnAddress(string addr, out IHttpListener httpListener)
    {
        Tracer.TraceMethodInfo($"Check addr {addr}");
        httpListener = _httpListenerFactory.CreateHttpListener();
        httpListener.AddPrefix(addr);
        try
        {
            httpListener.Start();
            return true;
        }
        catch (Exception x)
        {
            Tracer.TraceInformation($"Failed for address {addr}, exception {x}");
            httpListener.Close();
        }

        return false;
    }

    private string GetRequestParameters(SingleSignOnSettings settings, string redirectUrl)
    {
        return _isOpenIdSingleSignOnEnabled
            ? GetOpenIdRequestParameters(settings, redirectUrl)
            : GetLegacyRequestParameters(settings, redirectUrl);
    }

    /// <summary>
    /// An empty settings.State is replaced by a random number in [0, int.MaxValue); the reply is
    /// requested as a form POST, matching ListenerCallback's POST branch.
    /// </summary>
    private string GetOpenIdRequestParameters(SingleSignOnSettings settings, string redirectUrl)
    {
        _currentState = string.IsNullOrEmpty(settings.State)
            ? RandomNumberGenerator.GetInt32(0, int.MaxValue).ToString()
            : settings.State;
        int nonceNumber = RandomNumberGenerator.GetInt32(0, int.MaxValue);

        return $"?client_id={Uri.EscapeDataString(settings.ClientId)}&redirect_uri={Uri.EscapeDataString(redirectUrl)}&scope=openid+profile+email&nonce={nonceNumber}&state={_currentState}&response_type=id_token&response_mode=form_post";
    }

    private string GetLegacyRequestParameters(SingleSignOnSettings settings, string redirectUrl)
    {
        string requestParameters =
            string.Format("{0}/authenticate?wtrealm={1}&wreply={2}&failureUrl={3}&tokenType=SamlDeflate&scope={4}",
                _identityProviderId.ToString().ToLowerInvariant(),
                Uri.EscapeDataString(settings.UisRealm),
                Uri.EscapeDataString(redirectUrl),
                Uri.EscapeDataString(redirectUrl),
                "UserId+UserName+UserEmail+AccessToken");

        if (_identityProviderId == IdentityProviderId.AdfsV3)
            requestParameters += "&display=popup";
        
        return requestParameters;
    }

    /// <summary>
    /// '+' becomes a space before percent-decoding, so an encoded plus survives: 'a+b%2Bc' becomes
    /// 'a b+c'.
    /// </summary>
    private static string UnescapeUriString(string uriString)
    {
        return Uri.UnescapeDataString(uriString.Replace('+', ' '));
    }

    /// <summary>
    /// For each port in order, tries a direct bind, then a URL reservation followed by a bind. The
    /// first success returns the started listener and any reservation guard, which the session
    /// keeps until Dispose; an empty list or no bindable port throws GuardException.
    /// </summary>
    private void GetListener(
        IEnumerable<int> listenerPorts,
        IUserUrlReservationManagerWrapper urlReservationManager,
        out IUserUrlReservationGuardWrapper urlGuard,
        out IHttpListener httpListener,
        out string uri)
    {
        foreach (var port in listenerPorts)
        {
            urlGuard = null;
            uri = $"http://{IPAddress.Loopback}:{port}/";
            if (TryBindListenerOnAddress(uri, out httpListener))
                return;

            if (TryReserveBindListenerOnAddress(uri, urlReservationManager, out httpListener, out urlGuard))
                return;
            // Reached when reservation succeeded but binding failed; the unused reservation is
            // released before the next port.
            urlGuard?.Dispose();
        }

        throw new GuardException("Failed to create http listener");
    }

    /// <summary>
    /// Returns false with a null guard if reserving throws; if binding fails after reserving, the
    /// guard is still returned for the caller to dispose.
    /// </summary>
    private bool TryReserveBindListenerOnAddress(
        string addr,
        IUserUrlReservationManagerWrapper urlReservationManager,
        [MaybeNullWhen(false)] out IHttpListener httpListener,
        [MaybeNullWhen(false)] out IUserUrlReservationGuardWrapper urlGuard)
    {
        urlGuard = null;

        Tracer.TraceInformation($"Try reserve url {addr}");

        try
        {
            urlGuard = urlReservationManager.ReserveUrl(addr);
        }
        catch (Exception ex)
        {
            Tracer.TraceInformation($"'{addr}' not reserved url, with exception {ex}");
            httpListener = null;
            return false;
        }

        return TryBindListenerOnAddress(addr, out httpListener);
    }

}
