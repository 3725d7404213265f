/*
 * Mutable options for a sign-in session: provider, mode flags, candidate listener ports, sign-in
 * service URL, realm, client id, and the State that OpenID replies must echo.
 */
using NorveVia.UI.Core.Services.SingleSignOn;

namespace NorveVia.Platform.BL.Contracts.SingleSignOn;

public class SingleSignOnSettings
{
    public IdentityProviderId PproviderId { get; set; }
    public bool IsKsde { get; set; }
    public bool IsReleaseMode { get; set; }
    public bool IsOpenIdSingleSignOnEnabled { get; set; }
    public IEnumerable<int> ListenerPorts { get; set; }
    public string SsoUisUrl { get; set; }
    public string UisRealm { get; set; }
    public string ClientId { get; set; }
    public string State { get; set; }
}
