/*
 * Tags trace messages with a component name and writes them through System.Diagnostics.Trace to
 * its registered listeners. Get("Sso").TraceError("x") writes "[Sso] x" as an error.
 * TraceDebug("x") instead writes "x" under the category "Sso Debug". Get builds a new instance on
 * every call.
 */
using System.Diagnostics;

namespace NorveVia.UI.Framework.Log;

public sealed class ComponentTracer
{
    private readonly string _component;

    private ComponentTracer(string component)
    {
        _component = component;
    }

    public static ComponentTracer Get(string component) => new ComponentTracer(component);

    public void TraceInformation(string message) => Trace.TraceInformation($"[{_component}] {message}");

    public void TraceWarning(string message) => Trace.TraceWarning($"[{_component}] {message}");

    public void TraceError(string message) => Trace.TraceError($"[{_component}] {message}");

    public void TraceDebug(string message) => Trace.WriteLine(message, $"{_component} Debug");

    public void TraceMethodInfo(string message) => Trace.WriteLine(message, $"{_component} Method");
}
