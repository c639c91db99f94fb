/*
 * Opens a URL and returns whether that succeeded.
 */
namespace WeldeRex.Server.Licensing;

public interface ILinkOpener
{
    bool Open(string url);
}
