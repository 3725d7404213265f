/*
 * Receives a sign-in outcome: a token on success, an integer result code on failure.
 */
namespace NorveVia.Platform.BL.Contracts.SingleSignOn;

public interface ISingleSignOnCallback
{
    void OnLoginSuccess(string token);
    void OnLoginError(int resultCode);
}
