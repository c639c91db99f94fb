namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>What the search for a session's recording found, or why it found nothing.</summary>
public sealed record RecordingSearch
{
	/// <summary>The matching file, null when nothing matched or there was nothing to search.</summary>
	public string? File { get; init; }

	/// <summary>
	/// Empty when a file matched; otherwise it says why nothing was found.
	/// </summary>
	public string Note { get; init; }

	/// <summary>A file the search could not open or read, which stopped the search.</summary>
	public string? UnreadableFile { get; init; }

	public int FilesExamined { get; init; }

	public RecordingSearch()
	{
		Note = "";
	}
}
