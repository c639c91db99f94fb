using System.Buffers;
using System.Text;
using WeldeRex.Connectors.Natsoft.Feed;
using WeldeRex.Connectors.Natsoft.Framing;
using WeldeRex.Connectors.Natsoft.Parsing;
using WeldeRex.Contracts.Events;

namespace WeldeRex.Connectors.Natsoft.CatchUp;

/// <summary>Finds, and reads, the recording the live session is being written into.</summary>
public static class DisplayRecordingFinder
{
	/// <summary>How much of a file is read at most to find its first record.</summary>
	public const int MaxHeaderBytes = 262144;

	/// <summary>Opens for reading alongside a writer.</summary>
	public static FileStream OpenShared(string path)
	{
		// ReadWrite and Delete sharing let the recorder keep writing, or even delete the file,
		// while it is read here.
		return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
	}

	public static RecordingSearch Find(string? folder, SessionHeader live)
	{
		return DisplayRecordingFinder.Find(folder, live, CancellationToken.None);
	}

	/// <summary>
	/// Newest <c>*.nrs</c> first, subfolders included and matched case-insensitively, taking the first
	/// whose first header is this session's.
	/// </summary>
	public static RecordingSearch Find(string? folder, SessionHeader live, CancellationToken ct)
	{
		string value;
		List<FileInfo> source;
		try
		{
			// A missing event is treated as an empty code, so the check below reports it instead
			// of failing.
			value = live.Event?.Code ?? "";
			if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
			{
				return new RecordingSearch
				{
					Note = "recording folder not found"
				};
			}
			if (value.Length == 0)
			{
				return new RecordingSearch
				{
					Note = "no file for event (the live header has no event code)"
				};
			}
			// The listing is built inside the try so that enumeration errors become a note.
			// Cancellation is checked for each file found.
			source = new DirectoryInfo(folder).EnumerateFiles("*.nrs", new EnumerationOptions
				{
					RecurseSubdirectories = true,
					IgnoreInaccessible = true,
					MatchCasing = MatchCasing.CaseInsensitive,
					AttributesToSkip = FileAttributes.System
				})
				.Select(f =>
				{
					ct.ThrowIfCancellationRequested();
					return f;
				})
				.OrderByDescending(Mtime)
				.ToList();
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
		{
			return new RecordingSearch
			{
				Note = "could not read " + folder + ": " + ex.Message
			};
		}
		int filesExamined = 0;
		foreach (FileInfo item in source)
		{
			ct.ThrowIfCancellationRequested();
			SessionHeader? sessionHeader;
			try
			{
				sessionHeader = DisplayRecordingFinder.ReadFirstHeader(item.FullName);
			}
			catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException)
			{
				// An unreadable file ends the whole search rather than being skipped.
				// FilesExamined counts only the files read before it.
				return new RecordingSearch
				{
					Note = "could not read " + item.FullName + ": " + ex2.Message,
					UnreadableFile = item.FullName,
					FilesExamined = filesExamined
				};
			}
			filesExamined++;
			if (sessionHeader != null && DisplayRecordingFinder.Matches(sessionHeader, live))
			{
				return new RecordingSearch
				{
					File = item.FullName,
					FilesExamined = filesExamined
				};
			}
		}
		return new RecordingSearch
		{
			Note = "no file for event " + value,
			FilesExamined = filesExamined
		};
	}

	/// <summary>Event code must be equal; Date and Series must be equal only when both are non-empty.</summary>
	public static bool Matches(SessionHeader file, SessionHeader live)
	{
		EventInfo fileEvent = file.Event;
		EventInfo liveEvent = live.Event;
		// An empty code in the file never matches.
		if (fileEvent == null || liveEvent == null || fileEvent.Code.Length == 0 || !string.Equals(fileEvent.Code, liveEvent.Code, StringComparison.Ordinal))
		{
			return false;
		}
		string fileDate = file.Meeting?.Date ?? "";
		string liveDate = live.Meeting?.Date ?? "";
		// An empty date on either side matches any date; Series below follows the same rule.
		if (fileDate.Length > 0 && liveDate.Length > 0 && !string.Equals(fileDate, liveDate, StringComparison.Ordinal))
		{
			return false;
		}
		if (fileEvent.Series.Length > 0 && liveEvent.Series.Length > 0 && !string.Equals(fileEvent.Series, liveEvent.Series, StringComparison.Ordinal))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The session header in the file's first record, or null when that record is not one or none is
	/// found within <see cref="MaxHeaderBytes"/>.
	/// </summary>
	public static SessionHeader? ReadFirstHeader(string path)
	{
		byte[] buffer;
		int read = 0;
		using (FileStream fileStream = DisplayRecordingFinder.OpenShared(path))
		{
			buffer = new byte[MaxHeaderBytes];
			// Reading stops when a header is found, at end of file, or after 262144 bytes.
			while (read < buffer.Length)
			{
				int count = fileStream.Read(buffer, read, buffer.Length - read);
				if (count == 0)
				{
					break;
				}
				read += count;
				// A header found in a partial read returns at once without waiting for more bytes.
				if (DisplayRecordingFinder.firstHeaderIn(buffer.AsMemory(0, read), out var header) && header != null)
				{
					return header;
				}
			}
		}
		// One last parse covers what was read before end of file or the cap.
		if (!DisplayRecordingFinder.firstHeaderIn(buffer.AsMemory(0, read), out var header2))
		{
			return null;
		}
		return header2;
	}

	/// <summary>
	/// Whether the bytes hold a whole first record, and the header when that record is one: false means
	/// keep reading.
	/// </summary>
	private static bool firstHeaderIn(ReadOnlyMemory<byte> bytes, out SessionHeader? header)
	{
		header = null;
		foreach (ReadOnlyMemory<byte> item in NatsoftFramer.SplitFrames(bytes))
		{
			// The first 10 bytes of each frame are not part of the record text.
			ReadOnlySpan<byte> span = item.Span.Slice(10);
			if (!DisplayRecordingFinder.IsRecord(span))
			{
				continue;
			}
			// A whole first record that fails to parse still returns true with a null header, so
			// reading stops instead of retrying.
			NatsoftRecordParser natsoftRecordParser = new NatsoftRecordParser(TimingSource.NatsoftDisplay, 1L);
			try
			{
				header = natsoftRecordParser.Parse(Encoding.UTF8.GetString(span), DateTime.UtcNow).OfType<SessionHeader>().FirstOrDefault();
			}
			catch (Exception)
			{
				header = null;
			}
			return true;
		}
		return false;
	}

	/// <summary>Whether the line, past leading whitespace, starts a New or Change record.</summary>
	private static bool IsRecord(ReadOnlySpan<byte> line)
	{
		int index = 0;
		while (index < line.Length)
		{
			byte b = line[index];
			// (uint)(b - 9) > 1 is false only for 9 and 10. Together with 13 and 32, these four
			// whitespace bytes are skipped.
			if ((uint)(b - 9) > 1u && b != 13 && b != 32)
			{
				break;
			}
			index++;
		}
		line = line.Slice(index);
		if (!line.StartsWith("<New"u8))
		{
			return line.StartsWith("<Change"u8);
		}
		return true;
	}

	/// <summary>
	/// Newest first by last write; a file that vanished while the folder was being read counts as oldest
	/// rather than failing.
	/// </summary>
	private static DateTime Mtime(FileInfo f)
	{
		try
		{
			return f.LastWriteTimeUtc;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			// This sorts the file last instead of failing the search.
			return DateTime.MinValue;
		}
	}
}
