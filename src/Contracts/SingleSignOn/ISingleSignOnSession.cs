/*
 * A disposable sign-in session that exposes its local listening address and can cancel the login.
 */
namespace NorveVia.Platform.BL.Contracts.SingleSignOn;

public interface ISingleSignOnSession : IDisposable
{
    Uri ListeningAddress { get; }

    void CancelLogin();
}
