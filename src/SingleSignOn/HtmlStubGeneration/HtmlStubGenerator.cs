/*
 * Builds a minimal UTF-8 HTML page for the browser after a sign-in attempt, naming the identity
 * provider and, on failure, the result code. For example, Uis with SsoAuthFailed gives "Sign-in
 * with Uis failed: SsoAuthFailed.".
 */
using NorveVia.Platform.BL.HtmlStubGeneration;
using NorveVia.UI.Core.Services.SingleSignOn;

namespace NorveVia.Platform.BL.SingleSignOn.HtmlStubGeneration;

internal sealed class HtmlStubGenerator<TResultCode> : IHtmlStubGenerator<TResultCode>
    where TResultCode : struct
{
    private readonly IdentityProviderId _identityProviderId;

    public HtmlStubGenerator(IdentityProviderId identityProviderId)
    {
        _identityProviderId = identityProviderId;
    }

    public string GenerateAuthenticationSuccessStub()
        => GeneratePage($"Sign-in with {_identityProviderId} succeeded. You can close this window.");

    public string GenerateAuthenticationFailureStub(TResultCode code)
        => GeneratePage($"Sign-in with {_identityProviderId} failed: {code}.");

    /// <summary>
    /// Both stubs share this page shell, and the message goes into the body as given.
    /// </summary>
    private static string GeneratePage(string message)
        => $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign-in</title></head><body><p>{message}</p></body></html>";
}
