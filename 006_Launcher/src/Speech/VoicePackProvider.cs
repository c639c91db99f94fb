using System.IO;
using System.Text.Json;
using RaceCommentary;

namespace Speech;

/// <summary>
/// Voices from recorded voice packs. Each pack is a folder with a pack.json naming itself
/// and its clips. Packs are loaded on a background thread, and text a pack can not render
/// is spoken by the fallback engine with a voice matching the pack.
/// </summary>
internal sealed class VoicePackProvider : ISpeechProvider, IDisposable {
	public const string PackPrefix = "pack";

	private readonly IReadOnlyList<VoicePack> _packs;
	private readonly ISpeechProvider _fallback;
	private readonly string _logPath;
	private readonly Task _loading;
	private int _spoken;
	private readonly WavePlayer _player = new();
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _missed = new(StringComparer.Ordinal);
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _fallbackVoices = new(StringComparer.Ordinal);

	public VoicePackProvider(IEnumerable<string> folders, ISpeechProvider fallback, string log = null) {
		//A pack found in more than one folder keeps the copy from the last folder.
		var packs = new List<VoicePack>();
		// Within each root, folders are taken in name order. Packs are grouped by id, so a later
		// root overrides an earlier one with the same id.
		packs.AddRange(folders.Where(Directory.Exists).SelectMany(f => Directory.EnumerateDirectories(f).Order(StringComparer.OrdinalIgnoreCase)).Select(VoicePack.Load).OfType<VoicePack>().GroupBy(p => p.Id).Select(g => g.Last()));
		_packs = packs.AsReadOnly();
		_fallback = fallback; _logPath = log;
		// Clips load in the background. Every Speak call waits on this task first, so the first
		// call can block until all packs are decoded.
		_loading = Task.Run(LoadPacks);
	}

	public static (string[] folders, string log) GetConfigPaths() {
		string root = Environment.GetEnvironmentVariable("ALLAVEL_config_root") is { Length: > 0 } r ? r : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeldeRex Sim");
		//Packs beside the program folder come first, then those under the config root.
		string bundled = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "voicepacks"));
		return ([bundled, Path.Combine(root, "voicepacks")], Path.Combine(root, "voicepack.log"));
	}

	public string Prefix { get { return "pack"; } }
	public string Group { get { return "Voice packs"; } }
	public IReadOnlyList<VoicePack> Packs { get { return _packs; } }
	public (int spoken, IReadOnlyDictionary<string, int> missed) Counts { get { return (Volatile.Read(in _spoken), _missed); } }

	/// <summary>Called with each pack WAV just before it is played.</summary>
	internal Action<byte[]> Playing { get { return _playing; } set { _playing = value; } }

	/// <summary>True while the player is playing.</summary>
	internal bool IsPlaying { get { return _player.Playing; } }

	private Action<byte[]> _playing;

	/// <summary>Block until the packs are loaded.</summary>
	internal void WaitForLoad() => _loading.Wait();

	public IReadOnlyList<VoiceInfo> GetVoices() => _packs.Select(ToVoiceInfo).ToList().AsReadOnly();

	public void Speak(string text, string voice, int volume, int rate, Action done) {
		// An unknown voice id falls back to the first pack. With no packs at all, the text goes
		// straight to the fallback engine.
		VoicePack pack = _packs.FirstOrDefault(p => p.Id == voice) ?? _packs.FirstOrDefault();
		_loading.Wait();
		//Try the text as plain messages first, then as a plus message.
		byte[] wav = null;
		if (pack is not null) {
			// Plus-message parsing is tried only when plain parsing gives no lines or the pack
			// lacks one of their clips.
			wav = Commentator.ParseMessages(text) is { } lines ? pack.Render(lines) : null;
			wav ??= Commentator.ParsePlusMessage(text) is { } plus ? pack.Render(plus) : null;
		}
		if (wav is not null) {
			Interlocked.Increment(ref _spoken);
			_fallback.Stop();
			Playing?.Invoke(wav);
			_player.Play(wav, volume / 100.0, done);
			return;
		}
		_missed.AddOrUpdate(text, 1, (_, n) => n + 1);
		// Pack playback is stopped before fallback speech starts, so the two never overlap.
		_player.Stop();
		_fallback.Speak(text, pack is null ? "" : GetVoiceName(pack), volume, rate, done);
	}

	public void Speak(string text, string voice, int volume, int rate, Action done, bool probe) => Speak(text, voice, volume, rate, done);

	public void SpeakFromClips(string text, string alternative, string voice, int volume, int rate, Action done) {
		//The text itself is said when the pack can render it whole; otherwise the
		//alternative is played if the pack can render that.
		VoicePack pack = _packs.FirstOrDefault(p => p.Id == voice) ?? _packs.FirstOrDefault();
		_loading.Wait();
		// The alternative is used only when the text cannot be rendered whole. Otherwise Speak
		// renders the text again and plays it.
		bool whole = pack is not null && Commentator.ParseMessages(text) is { } lines && pack.Render(lines) is not null;
		if (pack is not null && !whole && Commentator.ParseMessages(alternative) is { } other && pack.Render(other) is { } wav) {
			Interlocked.Increment(ref _spoken);
			_fallback.Stop();
			Playing?.Invoke(wav);
			_player.Play(wav, volume / 100.0, done);
			return;
		}
		// When neither text can be rendered, Speak records the miss and uses the fallback.
		Speak(text, voice, volume, rate, done);
	}

	/// <summary>
	/// The choice is cached per pack id, so the fallback's voice list is read once per pack, and an
	/// empty result is cached too.
	/// </summary>
	internal string GetVoiceName(VoicePack pack) => _fallbackVoices.GetOrAdd(pack.Id, _ => {
		//A fallback voice in the pack's culture and gender, else any English voice of that gender.
		var voices = _fallback.GetVoices();
		// Without a culture, the accent picks one, and any unrecognised accent means en-US.
		string culture = pack.Culture.Length > 0 ? pack.Culture : pack.Accent switch { "UK" => "en-GB", "AU" or "Aus" => "en-AU", _ => "en-US"};
		VoiceInfo found = voices.FirstOrDefault(v => v.Culture == culture && v.Gender == pack.Gender) ?? voices.FirstOrDefault(v => v.Gender == pack.Gender && v.Culture.StartsWith("en", StringComparison.OrdinalIgnoreCase));
		return found is null ? "" : VoiceKey.Split(found.Id).Voice;
	});
	public void Stop() { _player.Stop(); _fallback.Stop(); }

	public void Dispose() {
		Stop();
		_player.Dispose();
		// Nothing is written when no log path was given or when nothing was spoken or missed.
		if (_logPath is null || (Volatile.Read(in _spoken) == 0 && _missed.IsEmpty)) { return; }
		//Which texts fell back to the fallback voice, most frequent first.
		try { string details = string.Join("; ", _missed.OrderByDescending(f => f.Value).Select(f => $"{f.Key} x{f.Value}")); Directory.CreateDirectory(Path.GetDirectoryName(_logPath!)!); File.AppendAllText(_logPath!, $"{DateTime.Now:yyyy-MM-dd HH:mm} voice pack: {_spoken} calls said, {_missed.Values.Sum()} said by a Windows voice instead{(details.Length > 0 ? ": " + details : "")}{Environment.NewLine}"); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	private void LoadPacks() {
		foreach (VoicePack p in _packs) {
			// A pack whose clips fail to load keeps no clips, and its texts go to the fallback,
			// while the remaining packs still load.
			try { p.LoadClips(); } catch (Exception x) when (x is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { }
		}
	}

	private VoiceInfo ToVoiceInfo(VoicePack pack) => new(VoiceKey.Join(Prefix, pack.Id), pack.Name + (pack.Accent.Length > 0 ? " (" + pack.Accent + ")" : "") + " - voice pack", "", pack.Gender, Group);
}
