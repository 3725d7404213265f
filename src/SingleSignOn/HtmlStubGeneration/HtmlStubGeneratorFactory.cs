/*
 * Each call creates a new HtmlStubGenerator bound to the given identity provider, so its pages
 * name that provider.
 */
using NorveVia.Platform.BL.HtmlStubGeneration;
using NorveVia.UI.Core.Services.SingleSignOn;

namespace NorveVia.Platform.BL.SingleSignOn.HtmlStubGeneration;

public sealed class HtmlStubGeneratorFactory<TResultCode> : IHtmlStubGeneratorFactory<TResultCode>
    where TResultCode : struct
{
    public IHtmlStubGenerator<TResultCode> CreateHtmlStubGenerator(IdentityProviderId identityProviderId, bool isKsde)
        => new HtmlStubGenerator<TResultCode>(identityProviderId);
}
