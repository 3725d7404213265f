/*
 * Requests a reservation for a URL; throwing refuses the request.
 */
namespace NorveVia.UI.Core.Services;

public interface IUserUrlReservationManagerWrapper
{
    IUserUrlReservationGuardWrapper ReserveUrl(string url);
}
