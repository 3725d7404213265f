/*
 * Maps a fixed set of sign-in outcomes onto the caller's own struct result-code type. Cast turns a
 * code into the int form that ISingleSignOnCallback.OnLoginError takes.
 */
namespace NorveVia.UI.Core.Ucp;

public interface IUcpResultCode<TResultCode> where TResultCode : struct
{
    TResultCode OperationCanceled { get; }
    TResultCode SsoUnexpected { get; }
    TResultCode SsoAuthFailed { get; }
    TResultCode SsoLogonSessionExpired { get; }
    TResultCode SsoPermissionDeniedByUser { get; }
    TResultCode SsoAuthProviderUnavailable { get; }
    TResultCode SsoAuthProviderError { get; }
    TResultCode SsoMultiFactorAuthenticationRequired { get; }
    TResultCode SsoUnconfirmedEmail { get; }

    int Cast(TResultCode code);
}
