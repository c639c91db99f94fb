/*
 * Shell actions: opening a URI and starting an elevated process that is handed back to the caller.
 */
using System.Diagnostics;

namespace WeldeRex.Server.Phones;

public interface IPhoneShell
{
    void OpenUri(string uri);
    Process RunElevated(string file, string arguments);
}
