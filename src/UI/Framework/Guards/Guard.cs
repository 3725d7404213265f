/*
 * Throws ArgumentNullException for null. The parameter name comes from the caller's argument
 * expression, e.g. "settings.ClientId".
 */
using System.Runtime.CompilerServices;

namespace NorveVia.UI.Framework.Guards;

public static class Guard
{
    public static void ArgumentIsNotNull(object argument, [CallerArgumentExpression(nameof(argument))] string argumentName = null)
    {
        if (argument == null)
            throw new ArgumentNullException(argumentName);
    }
}
