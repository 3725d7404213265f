/*
 * Exception carrying only a message; the port test expects it when no listed port is usable.
 */
namespace NorveVia.UI.Framework.Guards;

public class GuardException : Exception
{
    public GuardException(string message)
        : base(message)
    {
    }
}
