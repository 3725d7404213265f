/*
 * Contract for picking an HTML stub generator per identity provider and isKsde flag.
 */
using NorveVia.UI.Core.Services.SingleSignOn;

namespace NorveVia.Platform.BL.HtmlStubGeneration;

public interface IHtmlStubGeneratorFactory<TResultCode> where TResultCode : struct
{
    IHtmlStubGenerator<TResultCode> CreateHtmlStubGenerator(IdentityProviderId identityProviderId, bool isKsde);
}
