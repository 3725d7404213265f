/*
 * Console sign-in sample: builds settings from the command line, runs a SingleSignOnSession with
 * system listeners, HTML stub pages and a shell process starter, and blocks until ConsoleCallback
 * reports. Ctrl+C becomes CancelLogin instead of ending the process. The exit code is 0 only after
 * a successful sign-in.
 */
using System.Diagnostics;
using NorveVia.Platform.BL.Contracts.SingleSignOn;
using NorveVia.Platform.BL.Example;
using NorveVia.Platform.BL.SingleSignOn;
using NorveVia.Platform.BL.SingleSignOn.HtmlStubGeneration;
using NorveVia.Platform.BL.SingleSignOn.HttpListen;
using NorveVia.UI.Core.Services;
using NorveVia.UI.Core.Ucp;

// args[0] is required as the sign-in service URL, and with no arguments the indexer throws.
// --openid anywhere in args switches to OpenID.
var settings = new SingleSignOnSettings
{
    ListenerPorts = new[] { 8300, 8301, 8302 },
    SsoUisUrl = args[0],
    UisRealm = "urn:norvevia:example",
    ClientId = "norvevia-example",
    IsOpenIdSingleSignOnEnabled = args.Contains("--openid")
};
// Sends System.Diagnostics.Trace output, such as ComponentTracer's, to the console.
Trace.Listeners.Add(new ConsoleTraceListener());

var callback = new ConsoleCallback();
using (var session = new SingleSignOnSession<ResultCode>(
    settings, new ResultCodes(), new SystemHttpListenerFactory(), new HtmlStubGeneratorFactory<ResultCode>(),
    callback, new RefusingUrlReservationManager(), new ShellProcessStarter()))
{
    Console.CancelKeyPress += (_, e) =>
    {
        // Keeps the process alive so CancelLogin can run and the using block still disposes the
        // session.
        e.Cancel = true;
        session.CancelLogin();
    };
    // Blocks the main thread until the first callback report completes Done.
    callback.Done.Wait();
}
return callback.Done.Result ? 0 : 1;

namespace NorveVia.Platform.BL.Example
{
    public enum ResultCode
    {
        /// <summary>
        /// Starting at 1 makes the rest 2 through 9 and leaves 0 without a name.
        /// </summary>
        OperationCanceled = 1,
        SsoUnexpected,
        SsoAuthFailed,
        SsoLogonSessionExpired,
        SsoPermissionDeniedByUser,
        SsoAuthProviderUnavailable,
        SsoAuthProviderError,
        SsoMultiFactorAuthenticationRequired,
        SsoUnconfirmedEmail
    }

    public sealed class ResultCodes : IUcpResultCode<ResultCode>
    {
        public ResultCode OperationCanceled => ResultCode.OperationCanceled;
        public ResultCode SsoUnexpected => ResultCode.SsoUnexpected;
        public ResultCode SsoAuthFailed => ResultCode.SsoAuthFailed;
        public ResultCode SsoLogonSessionExpired => ResultCode.SsoLogonSessionExpired;
        public ResultCode SsoPermissionDeniedByUser => ResultCode.SsoPermissionDeniedByUser;
        public ResultCode SsoAuthProviderUnavailable => ResultCode.SsoAuthProviderUnavailable;
        public ResultCode SsoAuthProviderError => ResultCode.SsoAuthProviderError;
        public ResultCode SsoMultiFactorAuthenticationRequired => ResultCode.SsoMultiFactorAuthenticationRequired;
        public ResultCode SsoUnconfirmedEmail => ResultCode.SsoUnconfirmedEmail;

        /// <summary>
        /// ConsoleCallback casts the int back with (ResultCode), so these numbers must agree with
        /// it.
        /// </summary>
        public int Cast(ResultCode code) => (int)code;
    }

    internal sealed class ConsoleCallback : ISingleSignOnCallback
    {
        private readonly TaskCompletionSource<bool> _done = new TaskCompletionSource<bool>();

        public Task<bool> Done => _done.Task;

        public void OnLoginSuccess(string token)
        {
            Console.WriteLine($"Signed in: {token}");
            // With TrySetResult, only the first report decides Done; later reports are ignored
            // instead of throwing.
            _done.TrySetResult(true);
        }

        public void OnLoginError(int resultCode)
        {
            Console.WriteLine($"Sign-in failed: {(ResultCode)resultCode}");
            _done.TrySetResult(false);
        }
    }

    internal sealed class ShellProcessStarter : IProcessStarter
    {
        public void StartProcess(ProcessStartInfo info) => Process.Start(info);
    }

    // URL reservations belong to Windows HTTP.sys; here the listener binds without one.
    internal sealed class RefusingUrlReservationManager : IUserUrlReservationManagerWrapper
    {
        public IUserUrlReservationGuardWrapper ReserveUrl(string url)
            => throw new NotSupportedException($"No URL reservation for {url} on this system");
    }
}
