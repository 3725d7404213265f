/*
 * Runs a real SingleSignOnSession end to end. SignIn acts as both callback and process starter, so
 * the sign-in URL is captured instead of opened, and each report is queued as text. The test then
 * acts as the browser with a shared HttpClient against the session's loopback address and reads
 * the queued reports with a timeout.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Web;
using NorveVia.Platform.BL.Contracts.SingleSignOn;
using NorveVia.Platform.BL.Example;
using NorveVia.Platform.BL.HttpListen;
using NorveVia.Platform.BL.SingleSignOn;
using NorveVia.Platform.BL.SingleSignOn.HtmlStubGeneration;
using NorveVia.Platform.BL.SingleSignOn.HttpListen;
using NorveVia.UI.Core.Services;
using NorveVia.UI.Core.Services.SingleSignOn;
using NorveVia.UI.Framework.Guards;

namespace NorveVia.Platform.BL.Tests;

public sealed class SingleSignOnSessionTests
{
    private static readonly HttpClient Browser = new HttpClient();

    [Fact]
    public async Task LegacySignInStartsTheRequestAndTakesThePostedToken()
    {
        using (var uis = new SignIn(Settings()))
        {
            // For a legacy Uis sign-in, the URL is expected to use /uis/authenticate, with the
            // realm as wtrealm, the listening address as wreply, and no display.
            Assert.Equal("/uis/authenticate", uis.StartedUrl.AbsolutePath);
            Assert.Equal("urn:test", uis.Query["wtrealm"]);
            Assert.Equal(uis.Session.ListeningAddress.ToString(), uis.Query["wreply"]);
            Assert.Null(uis.Query["display"]);

            // The token holds '/', '=' and '+', which form encoding escapes, so the report checks
            // it comes back unchanged.
            var response = await Browser.PostAsync(uis.Session.ListeningAddress, Form(("wresult", "saml/token=+1")));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("token saml/token=+1", uis.Next());
        }

        using (var adfs = new SignIn(Settings(provider: IdentityProviderId.AdfsV3)))
        {
            Assert.Equal("/adfsv3/authenticate", adfs.StartedUrl.AbsolutePath);
            Assert.Equal("popup", adfs.Query["display"]);

            // StringContent sends text/plain rather than form data. For this post, a 500 page and
            // SsoUnexpected are expected.
            var response = await Browser.PostAsync(adfs.Session.ListeningAddress, new StringContent("wresult=token"));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("SsoUnexpected", adfs.Next());
        }
    }

    [Fact]
    public async Task OpenIdSignInChecksTheStateOfThePostedToken()
    {
        using (var signIn = new SignIn(Settings(openId: true)))
        {
            // OpenID mode is expected to send the client id, the listening address as
            // redirect_uri, the settings' State and form_post.
            Assert.Equal("client", signIn.Query["client_id"]);
            Assert.Equal(signIn.Session.ListeningAddress.ToString(), signIn.Query["redirect_uri"]);
            Assert.Equal("state-1", signIn.Query["state"]);
            Assert.Equal("form_post", signIn.Query["response_mode"]);

            var response = await Browser.PostAsync(signIn.Session.ListeningAddress, Form(("id_token", "head.body."), ("state", "state-1")));

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("token KlUisTokenJwt:head.body.", signIn.Next());
        }

        using (var forged = new SignIn(Settings(openId: true)))
        {
            // state-2 differs from the settings' state-1, so the token is expected to be rejected
            // as SsoUnexpected.
            var response = await Browser.PostAsync(forged.Session.ListeningAddress, Form(("id_token", "head.body."), ("state", "state-2")));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("SsoUnexpected", forged.Next());
        }

        using (var failed = new SignIn(Settings(openId: true)))
        {
            // An error field with a matching state is expected to map to SsoAuthFailed.
            var response = await Browser.PostAsync(failed.Session.ListeningAddress, Form(("error", "AuthFailed"), ("state", "state-1")));

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("SsoAuthFailed", failed.Next());
        }
    }

    /// <summary>
    /// Failures can also come back by GET. Legacy mode reads failureReason, OpenID mode reads
    /// error, and an unknown reason such as Unheard gives SsoUnexpected.
    /// </summary>
    [Theory]
    [InlineData(false, "?failureReason=AuthFailed", "SsoAuthFailed")]
    [InlineData(true, "?error=AccountExistsAndRequiresMFA", "SsoMultiFactorAuthenticationRequired")]
    [InlineData(false, "?failureReason=Unheard", "SsoUnexpected")]
    public async Task FailureFromTheSignInServiceIsMapped(bool openId, string query, string expected)
    {
        using var signIn = new SignIn(Settings(openId: openId));

        var response = await Browser.GetAsync(new Uri(signIn.Session.ListeningAddress, query));

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal(expected, signIn.Next());
    }

    [Fact]
    public async Task CancelReportsOnceAndNothingAfterAnAnswer()
    {
        // This listener's Close waits up to five seconds for the pending BeginGetContext callback
        // to finish.
        using (var cancelled = new SignIn(Settings(), listeners: new CallbackOnCloseListenerFactory()))
        {
            // Two cancels are expected to give exactly one OperationCanceled.
            cancelled.Session.CancelLogin();
            cancelled.Session.CancelLogin();

            Assert.Equal("OperationCanceled", cancelled.Next());
            cancelled.AssertNoMore();
        }

        using (var answered = new SignIn(Settings()))
        {
            await Browser.PostAsync(answered.Session.ListeningAddress, Form(("wresult", "token")));
            Assert.Equal("token token", answered.Next());

            // Once a token has been reported, a cancel is expected to report nothing.
            answered.Session.CancelLogin();
            answered.AssertNoMore();
        }
    }

    [Fact]
    public void PortChoiceSkipsBusyPortsUnlessAReservationFreesThem()
    {
        // Port 0 lets the OS pick a port, and this started listener keeps that port busy.
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        int busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;
        int freePort = FreePort();

        var refusing = new Reservations();
        using (var signIn = new SignIn(Settings(ports: new[] { busyPort, freePort }), refusing))
        {
            Assert.Equal(freePort, signIn.Session.ListeningAddress.Port);
            // Only the busy port is expected to cause a reservation request.
            Assert.Equal(new[] { $"http://127.0.0.1:{busyPort}/" }, refusing.Asked);
        }

        // With only the busy port listed and reservations refused, construction is expected to
        // throw.
        Assert.Throws<GuardException>(() => new SignIn(Settings(ports: new[] { busyPort }), refusing));

        // This manager stops the busy listener when asked, freeing its port for the session.
        var freeing = new Reservations { Blocker = busy };
        var reserved = new SignIn(Settings(ports: new[] { busyPort, freePort }), freeing);
        Assert.Equal(busyPort, reserved.Session.ListeningAddress.Port);
        // The guard is expected to be held while the session lives and disposed with it.
        Assert.False(freeing.Disposed);

        reserved.Dispose();
        Assert.True(freeing.Disposed);
    }

    /// <summary>
    /// Defaults to Uis, legacy mode, one fresh free port, and state-1 as State, which the OpenID
    /// tests post back.
    /// </summary>
    private static SingleSignOnSettings Settings(
        bool openId = false, IdentityProviderId provider = IdentityProviderId.Uis, int[] ports = null) => new SingleSignOnSettings
    {
        PproviderId = provider,
        IsOpenIdSingleSignOnEnabled = openId,
        ListenerPorts = ports ?? new[] { FreePort() },
        SsoUisUrl = "https://sign-in.test/",
        UisRealm = "urn:test",
        ClientId = "client",
        State = "state-1"
    };

    /// <summary>
    /// The using declaration stops the listener on return, so the OS-assigned port is free again
    /// for the session.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields)
        => new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    /// <summary>
    /// Passes itself as callback and process starter, so launches and outcomes are recorded rather
    /// than acted on.
    /// </summary>
    private sealed class SignIn : IDisposable, ISingleSignOnCallback, IProcessStarter
    {
        public SignIn(SingleSignOnSettings settings, Reservations reservations = null, IHttpListenerFactory listeners = null)
        {
            // Unless overridden, uses the system listener and a Reservations without Blocker,
            // which refuses every request.
            Session = new SingleSignOnSession<ResultCode>(
                settings, new ResultCodes(), listeners ?? new SystemHttpListenerFactory(), new HtmlStubGeneratorFactory<ResultCode>(),
                this, reservations ?? new Reservations(), this);
        }

        public SingleSignOnSession<ResultCode> Session { get; }
        public Uri StartedUrl { get; private set; }
        /// <summary>
        /// StartedUrl stays null until the session starts a sign-in, and reading Query before that
        /// throws.
        /// </summary>
        public NameValueCollection Query => HttpUtility.ParseQueryString(StartedUrl.Query);

        /// <summary>
        /// Reports may come from other threads; the blocking queue lets the test thread wait for
        /// them.
        /// </summary>
        private readonly BlockingCollection<string> _reports = new BlockingCollection<string>();

        public void StartProcess(ProcessStartInfo info) => StartedUrl = new Uri(info.FileName);
        public void OnLoginSuccess(string token) => _reports.Add("token " + token);
        public void OnLoginError(int resultCode) => _reports.Add(((ResultCode)resultCode).ToString());

        public string Next()
        {
            // Fails with "no callback" if nothing arrives within 15 seconds.
            Assert.True(_reports.TryTake(out string report, TimeSpan.FromSeconds(15)), "no callback");
            return report;
        }

        public void AssertNoMore()
        {
            // Any report within one second fails the test and shows that report.
            Assert.False(_reports.TryTake(out string report, TimeSpan.FromSeconds(1)), $"reported again: {report}");
        }

        public void Dispose() => Session.Dispose();
    }

    // The system listener whose Close returns only once the pending request's callback has run.
    private sealed class CallbackOnCloseListenerFactory : IHttpListenerFactory
    {
        public IHttpListener CreateHttpListener() => new Listener(new SystemHttpListenerFactory().CreateHttpListener());

        private sealed class Listener(IHttpListener listener) : IHttpListener
        {
            private readonly ManualResetEventSlim _called = new ManualResetEventSlim();

            public void AddPrefix(string urlPrefix) => listener.AddPrefix(urlPrefix);
            public void Start() => listener.Start();
            /// <summary>
            /// _called is set only after the session's callback returns; if that callback throws,
            /// Close waits out its timeout.
            /// </summary>
            public IAsyncResult BeginGetContext(AsyncCallback callback) => listener.BeginGetContext(r => { callback(r); _called.Set(); });
            public IHttpListenerContext EndGetContext(IAsyncResult asyncResult) => listener.EndGetContext(asyncResult);

            public void Close()
            {
                listener.Close();
                // The wait result is ignored, so Close returns after five seconds even if no
                // callback ran.
                _called.Wait(TimeSpan.FromSeconds(5));
            }
        }
    }

    /// <summary>
    /// Acts as both manager and guard: a granted request returns this object, so Disposed shows
    /// whether the guard was disposed.
    /// </summary>
    private sealed class Reservations : IUserUrlReservationManagerWrapper, IUserUrlReservationGuardWrapper
    {
        public List<string> Asked { get; } = new List<string>();
        public TcpListener Blocker { get; init; }
        public bool Disposed { get; private set; }

        public IUserUrlReservationGuardWrapper ReserveUrl(string url)
        {
            // Refused requests are recorded too.
            Asked.Add(url);
            if (Blocker == null)
                throw new InvalidOperationException("No reservation");
            Blocker.Stop();
            return this;
        }

        public void Dispose() => Disposed = true;
    }
}
