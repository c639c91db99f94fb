using System.IO;
using System.Text.Json;

namespace RaceCommentary;

/// <summary>
/// One voice pack folder: a pack.json naming the voice and listing its clips, each with
/// one or more recorded takes. LoadClips decodes the takes and levels them.
/// </summary>
internal sealed class VoicePack {
	//All clips are 24000 Hz mono 16-bit, so a rendered response always has the same header
	//and only the length depends on the text.
	public const int SampleRate = 24000;

	private readonly string _dir;
	private readonly string _id, _name, _accent, _culture, _gender;
	private readonly Dictionary<string, short[][]> _clips = new(StringComparer.OrdinalIgnoreCase);

	//How often each clip has been rendered, so its takes are played in turn.
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _takeCounters = new(StringComparer.OrdinalIgnoreCase);

	private VoicePack(string dir, string id, string name, string accent, string culture, string gender) {
		_dir = dir; _id = id; _name = name; _accent = accent; _culture = culture; _gender = gender;
	}

	public string Dir { get { return _dir; } }
	public string Id { get { return _id; } }
	public string Name { get { return _name; } }
	public string Accent { get { return _accent; } }
	public string Culture { get { return _culture; } }
	public string Gender { get { return _gender; } }
	public int Count { get { return _clips.Count; } }

	/// <summary>Null if the folder holds no readable pack.json.</summary>
	public static VoicePack Load(string folder) {
		try {
			using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, "pack.json")));
			JsonElement voice = document.RootElement.GetProperty("voice");
			// The id falls back to the folder name and is lower-cased, so matching on Id is
			// case-insensitive only through this step.
			string id = ReadString("pack_id", Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)), ref voice).ToLowerInvariant();
			return new VoicePack(folder, id, ReadString("name", id, ref voice), ReadString("accent", "", ref voice), ReadString("culture", "", ref voice), ReadString("gender", "", ref voice));
		} catch (Exception x) when (x is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
	}

	/// <summary>Decode the takes and level them. A chosen take always counts and goes first;
	/// any other take counts when it scored below zero, carries no flags, and its clip is
	/// not marked as wanting "level".</summary>
	public void LoadClips() {
		using JsonDocument m = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(Dir, "pack.json")));
		var groups = new List<(string text, List<short[]> takes)>();
		foreach (JsonProperty clip in m.RootElement.GetProperty("clips").EnumerateObject()) {
			if (!clip.Value.TryGetProperty("text", out JsonElement text) || text.GetString() is not { Length: > 0 } s) { continue; }
			var all = new List<short[]>();
			foreach (JsonElement take in clip.Value.GetProperty("takes").EnumerateArray()) {
				bool chosen = take.TryGetProperty("chosen", out JsonElement ok) && ok.ValueKind == JsonValueKind.True;
				bool scored = take.TryGetProperty("score", out JsonElement score) && score.ValueKind == JsonValueKind.Number && score.GetDouble() < 0;
				bool unflagged = !take.TryGetProperty("flags", out JsonElement flags) || flags.GetArrayLength() == 0;
				bool wanted = !clip.Value.TryGetProperty("want", out JsonElement want) || want.GetString() != "level";
				// A chosen take skips the score, flag and want checks. A take whose file is
				// missing, unreadable or has no data chunk is dropped.
				if ((chosen || wanted & scored & unflagged) && take.TryGetProperty("file", out JsonElement f) && ReadWavSamples(Path.Combine(Dir, f.GetString() ?? "")) is { Length: > 0 } wav) {
					if (chosen) { all.Insert(0, wav); } else { all.Add(wav); }
				}
			}
			// A clip left with no usable takes is omitted, so HasClip and Render treat it as
			// missing.
			if (all.Count > 0) { groups.Add((s, all)); }
		}

		//Level every take to the median RMS of all takes in the pack.
		double target = groups.SelectMany(r => r.takes).Select(MeasureRms).Order().ToList() is { Count: > 0 } levels ? levels[levels.Count / 2] : 1.0;
		lock (_clips) {
			_clips.Clear();
			// Max(1, …) keeps an all-quiet take from dividing by zero; such a take is scaled by
			// the target itself. Each key keeps its chosen take, if any, at index zero.
			foreach ((string text, List<short[]> takes) in groups) { _clips[NormalizeKey(text)] = takes.Select(x => ApplyGain(x, target / Math.Max(1, MeasureRms(x)))).ToArray(); }
		}
	}

	public bool HasClip(string text) {
		lock (_clips) { return _clips.ContainsKey(NormalizeKey(text)); }
	}

	/// <summary>Join the clips of all lines into one WAV, with a short pause between clips
	/// and a longer one between lines. Null if any clip is missing.</summary>
	public byte[] Render(IReadOnlyList<Commentator.CommentaryLine> lines) {
		var sound = new List<short[]>();
		int samples = 0;
		lock (_clips) {
			for (int i = 0; i < lines.Count; i++) {
				for (int j = 0; j < lines[i].Clips.Count; j++) {
					if (!_clips.TryGetValue(NormalizeKey(lines[i].Clips[j]), out short[][] takes)) { return null; }
					if (i + j > 0) {
						// At 24000 Hz a pause between clips of one line is 1440 samples, and a
						// pause between lines is 9600 samples.
						short[] gap = new short[(int)(SampleRate * (j > 0 ? .06 : .4))];
						sound.Add(gap); samples += gap.Length;
					}
					// The first render of a clip plays take zero, then later renders cycle through
					// the takes. The counter still advances when the whole render later returns
					// null on a missing clip.
					short[] wav = takes[_takeCounters.AddOrUpdate(NormalizeKey(lines[i].Clips[j]), 0, (_, n) => n + 1) % takes.Length];
					sound.Add(wav); samples += wav.Length;
				}
			}
		}
		// A 44-byte header is followed by 2 bytes per sample, so 24000 samples give 48044 bytes.
		var o = new byte[44 + samples * 2];
		using (var w = new BinaryWriter(new MemoryStream(o), System.Text.Encoding.ASCII, true)) {
			w.Write("RIFF"u8); w.Write(36 + samples * 2);
			w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
			// Byte rate is 24000 samples times 2 bytes, and block align is 2 for mono 16-bit.
			w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
			w.Write("data"u8); w.Write(samples * 2);
		}
		int at = 44;
		foreach (short[] wav in sound) { Buffer.BlockCopy(wav, 0, o, at, wav.Length * 2); at += wav.Length * 2; }
		return o;
	}

	/// <summary>Case and stray whitespace do not change which clip is meant.</summary>
	private static string NormalizeKey(string text) => string.Join(' ', text.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

	internal static short[] ReadWavSamples(string path) {
		//Find the data chunk rather than assume a 44-byte header.
		try {
			byte[] f = File.ReadAllBytes(path);
			for (int at = 12; at + 8 <= f.Length;) {
				int size = BitConverter.ToInt32(f, at + 4);
				if (f[at] == 'd' && f[at + 1] == 'a' && f[at + 2] == 't' && f[at + 3] == 'a') {
					// The size is capped at the bytes actually present, so a truncated file yields
					// what it holds. An odd byte count drops the last byte.
					int n = Math.Min(size, f.Length - at - 8) / 2;
					var s = new short[n];
					Buffer.BlockCopy(f, at + 8, s, 0, n * 2);
					return s;
				}
				// Chunks are padded to even length, so an odd size skips one more byte.
				at += 8 + size + (size & 1);
			}
		} catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
		return [];
	}

	/// <summary>RMS over the audible part only, so the silence before the first word does not drag the level down.</summary>
	internal static double MeasureRms(short[] samples) {
		double sum = 0; int n = 0;
		// Samples with magnitude 500 or less are ignored, so pure silence measures 0.
		foreach (short v in samples) { if (Math.Abs((int)v) > 500) { sum += (double)v * v; n++; } }
		return n > 0 ? Math.Sqrt(sum / n) : 0;
	}

	private static short[] ApplyGain(short[] samples, double gain) {
		double g = gain;
		// Gain can push peaks past the 16-bit range, so results are clamped instead of wrapping.
		return samples.Select(v => (short)Math.Clamp(Math.Round(v * g), short.MinValue, short.MaxValue)).ToArray();
	}

	private static string ReadString(string key, string fallback, ref JsonElement voice) => voice.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? fallback) : fallback;
}
