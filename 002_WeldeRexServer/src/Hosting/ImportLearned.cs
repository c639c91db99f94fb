/*
 * Imports a learned-tracks export file into a tracks folder from the command line and returns a
 * process exit code. Run takes the file path after the flag, uses --tracks_dir or else the folder
 * ServerPaths resolves, and passes the parsed JSON object to TrackExport.Import, printing each
 * line it returns. Each handled failure returns 2.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using WeldeRex.Tracks;

namespace WeldeRex.Server.Hosting;

public static class ImportLearned
{
    public static int Run(string[] args, int at)
    {
        // The export path is the argument right after the flag, so a trailing flag leaves nothing
        // to import.
        if (at + 1 >= args.Length)
        {
            Console.Error.WriteLine(
                "--import-learned needs the export file: --import-learned <learned-tracks-….json> "
                + "[--tracks_dir <dir>]");
            return 2;
        }

        string file = Path.GetFullPath(args[at + 1]);
        // --tracks_dir is looked up anywhere in args; if it has no value after it, the resolved
        // default folder is used.
        int i = Array.IndexOf(args, "--tracks_dir");
        string tracks = i >= 0 && i + 1 < args.Length
            ? Path.GetFullPath(args[i + 1])
            : ServerPaths.Resolve(new ConfigurationBuilder().Build(),
                                  Directory.GetCurrentDirectory(),
                                  AppContext.BaseDirectory,
                                  Directory.GetCurrentDirectory(),
                                  Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)).TracksDir;
        if (!Directory.Exists(tracks))
        {
            Console.Error.WriteLine("Tracks folder not found: " + tracks);
            return 2;
        }

        try
        {
            // Valid JSON that is not an object, such as an array, is rejected here.
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject doc)
            {
                Console.Error.WriteLine(file + " is not a JSON object");
                return 2;
            }
            Console.WriteLine("Importing " + file + " into " + tracks);
            foreach (string line in TrackExport.Import(doc, tracks))
                Console.WriteLine("  " + line);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or JsonException or TrackFileException)
        {
            Console.Error.WriteLine("Import failed: " + ex.Message);
            return 2;
        }
    }
}
