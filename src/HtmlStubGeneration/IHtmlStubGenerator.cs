/*
 * Contract for the HTML page shown after sign-in succeeds or fails.
 */
namespace NorveVia.Platform.BL.HtmlStubGeneration;

public interface IHtmlStubGenerator<TResultCode> where TResultCode : struct
{
    string GenerateAuthenticationSuccessStub();
    string GenerateAuthenticationFailureStub(TResultCode code);
}
