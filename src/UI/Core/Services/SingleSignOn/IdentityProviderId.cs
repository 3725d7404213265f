/*
 * Identity providers a sign-in can target, each with its own path.
 */
namespace NorveVia.UI.Core.Services.SingleSignOn;

public enum IdentityProviderId
{
    Uis,
    AdfsV3
}
