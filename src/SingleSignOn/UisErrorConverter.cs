/*
 * Maps a UIS failure-reason string to the caller's result code. Matching is exact and
 * case-sensitive; null or any other text, such as 'authfailed', gives SsoUnexpected.
 */
using NorveVia.UI.Core.Ucp;

namespace NorveVia.Platform.BL.SingleSignOn;

public static class UisErrorConverter
{
    /// <summary>
    /// Used for GET query reasons and for OpenID posted errors.
    /// </summary>
    public static TResultCode ConvertUisFailureReason<TResultCode>(
        this IUcpResultCode<TResultCode> resultCode, 
        string failureReason) 
        where TResultCode: struct => failureReason switch 
            {
                "AuthFailed" => resultCode.SsoAuthFailed,
                "LogonSessionExpired" => resultCode.SsoLogonSessionExpired,
                "PermissionDeniedByUser" => resultCode.SsoPermissionDeniedByUser,
                "AuthProviderUnavailable" => resultCode.SsoAuthProviderUnavailable,
                "AuthProviderError" => resultCode.SsoAuthProviderError,
                "AccountExistsAndRequiresMFA" => resultCode.SsoMultiFactorAuthenticationRequired,
                "AccountExistsWithUnconfirmedEmail" => resultCode.SsoUnconfirmedEmail,
                _ => resultCode.SsoUnexpected
            };
}
