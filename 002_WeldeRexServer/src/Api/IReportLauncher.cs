/*
 * Opens a full path on this PC and returns whether that worked; the folder-open endpoint answers
 * 500 on false.
 */
namespace WeldeRex.Server.Api;

public interface IReportLauncher
{
    bool Open(string fullPath);
}
