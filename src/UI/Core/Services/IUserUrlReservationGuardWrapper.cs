/*
 * Disposable handle returned when a URL reservation is granted.
 */
namespace NorveVia.UI.Core.Services;

public interface IUserUrlReservationGuardWrapper : IDisposable
{
}
