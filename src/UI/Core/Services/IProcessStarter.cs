/*
 * Starts an external process from a start info; the tests replace it to capture the URL.
 */
using System.Diagnostics;

namespace NorveVia.UI.Core.Services;

public interface IProcessStarter
{
    void StartProcess(ProcessStartInfo info);
}
