/*
 * Polls a local HTTP service every 20 ms on a background task, refetching overlay settings at most
 * once a second and reporting microphone names once a minute. While "ask_binding" is true it arms,
 * remembers the buttons already held, and writes the first newly pressed button back as the Ask
 * button. Otherwise, while Ask is enabled and a button is bound, PresenceTracker turns button
 * state into start (1) or stop (-1) of single-phrase speech recognition. The recognition grammar
 * maps phrases to question ids and comes from the service, and every result or rejection is posted
 * back. An exception in a poll, other than shutdown cancellation, tears down the recognizer and
 * microphone so the next start rebuilds them.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using RaceCommentary;
using Recognition = System.Speech.Recognition;
namespace Launcher;

internal sealed class VoiceMonitor : IDisposable
{
   /// <summary>
   /// With overlays cached for a second, most polls only read the buttons against cached settings.
   /// </summary>
   private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(20);

   /// <summary>
   /// Rendered once and played at half volume when listening starts, unless isSpeaking reports
   /// true.
   /// </summary>
   private static readonly byte[] ListenBeep = ToneGenerator.RenderBeep(1600, 0.05);
   private readonly HttpClient http;
   private readonly PresenceTracker presence = new();
   private readonly CancellationTokenSource shutdown = new();
   private readonly RaceCommentary.IMonitorSource buttons;
   private readonly WavePlayer player = new();
   private JsonObject? overlays;
   private string grammarJson = "";
   private Recognition.SpeechRecognitionEngine? recognizer;
   private MicrophoneStream? micStream;
   /// <summary>
   /// Set on the first binding poll so that buttons already held at that moment are not taken as
   /// the new binding.
   /// </summary>
   private bool bindingArmed;
   /// <summary>
   /// Keeps polls running while Ask and binding are both off, so a recognition that is still
   /// running can be stopped.
   /// </summary>
   private bool listening;
   private DateTime lastOverlayFetch = DateTime.MinValue;
   private DateTime lastMicReport = DateTime.MinValue;
   private readonly Func<bool> isSpeaking;
   /// <summary>
   /// Bumped on each start so that a delayed stop queued by an earlier session does nothing.
   /// </summary>
   private int listenGeneration;

   public VoiceMonitor(int port, RaceCommentary.IMonitorSource? buttons = null, Func<bool>? speaking = null)
   {
      isSpeaking = speaking ?? (() => false);
      // A request that exceeds the 5 s timeout throws into the poll loop, which then resets
      // recognition.
      http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = BaseUri(port), Timeout = TimeSpan.FromSeconds(5) };
      this.buttons = buttons ?? new global::Speech.GameControllers();
   }

   private static Uri BaseUri(int port) => new($"http://localhost:{port}/");

   public void Start() => Task.Run(RunAsync);

   private Task RunAsync() => PollLoopAsync(shutdown.Token);

   private async Task PollLoopAsync(CancellationToken token)
   {
      // A failed poll does not end the loop; it resets recognition and waits the usual interval
      // before retrying.
      while (!token.IsCancellationRequested)
      {
         try
         {
            await PollOnceAsync(token);
         }
         catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
         catch (Exception)
         {
            ResetRecognition();
         }

         try { await Task.Delay(PollInterval, token); }
         catch (OperationCanceledException) { break; }
      }
   }

   private async Task PollOnceAsync(CancellationToken token)
   {
      DateTime now = DateTime.UtcNow;
      // Both timestamps start at MinValue, so the first poll reports mics and fetches overlays at
      // once.
      if (now - lastMicReport > TimeSpan.FromSeconds(60))
      {
         lastMicReport = now;
         await http.PutAsJsonAsync("api/spotter/mics", new { mics = MicrophoneStream.Names() }, token);
      }

      if (now - lastOverlayFetch > TimeSpan.FromSeconds(1))
      {
         lastOverlayFetch = now;
         string json = await http.GetStringAsync("api/overlays", token);
         overlays = JsonNode.Parse(json) as JsonObject;
      }

      // Missing keys or non-bool values count as false.
      JsonObject? ask = overlays?["spotter"]?["ask"] as JsonObject;
      bool binding = overlays?["ask_binding"] is JsonValue bindingValue && bindingValue.TryGetValue<bool>(out bool bindingOn) && bindingOn;
      bool enabled = ask?["enabled"] is JsonValue enabledValue && enabledValue.TryGetValue<bool>(out bool enabledOn) && enabledOn;

      // Returns early so controllers are not read when nothing depends on them.
      if (!binding && !enabled && !listening)
         return;

      IReadOnlyList<RaceCommentary.ButtonRef> buttonsDown = buttons.GetMonitors();

      if (binding)
      {
         if (!bindingArmed)
         {
            bindingArmed = true;                  // arm
            // Records the buttons held now so PickFirstUnseen only returns a press made after
            // arming.
            presence.ResetSeen(buttonsDown);
         }
         else if (presence.PickFirstUnseen(buttonsDown) is RaceCommentary.ButtonRef chosen)
         {
            bindingArmed = false;                 // pressed: claim it, stop listening
            // Clears the flag and stores the button with its label in a single PUT.
            await http.PutAsync("api/overlays", new StringContent(
               new JsonObject
               {
                  ["ask_binding"] = false,
                  ["spotter"] = new JsonObject
                  {
                     ["ask"] = new JsonObject
                     {
                        ["button"] = new JsonObject { ["kind"] = chosen.Kind, ["device"] = chosen.Device, ["button"] = chosen.Button, ["label"] = buttons.GetLabel(chosen) }
                     }
                  }
               }.ToJsonString(), Encoding.UTF8, "application/json"), token);
            // Forces a refetch on the next poll; the cached overlays still show ask_binding as
            // true and would arm the binding again.
            lastOverlayFetch = DateTime.MinValue;
         }
      }
      else
      {
         bindingArmed = false;                    // picker closed: disarm
         bool active = ask?["enabled"] is JsonValue activeValue && activeValue.TryGetValue<bool>(out bool activeOn) && activeOn;
         JsonObject? button = ask?["button"] as JsonObject;
         // A missing or non-integer button index becomes -1; kind and device become "" when
         // absent.
         RaceCommentary.ButtonRef bound = button is null ? RaceCommentary.ButtonRef.None : new(
            ReadString(button, "kind"),
            ReadString(button, "device"),
            button["button"] is JsonValue number && number.TryGetValue<int>(out int index) ? index : -1);
         if (active && bound.IsSet)
         {
            switch (presence.UpdatePresence(bound, buttonsDown))
            {
               case -1: StopListening(); break;
               // ask is non-null here because active can only be true when it was read from ask.
               case 1: await StartListeningAsync(ReadString(ask!, "mic"), token); break;
            }
         }
         else if (listening)
            StopListening();
      }
   }

   /// <summary>
   /// Returns "" for a missing key or a value that is not a string.
   /// </summary>
   private static string ReadString(JsonObject node, string key)
      => node[key] is JsonValue value && value.TryGetValue<string>(out string? text) ? text : "";

   private async Task<Recognition::SpeechRecognitionEngine?> GetRecognizerAsync(CancellationToken token)
   {
      // The grammar is fetched on every start; the engine is reused only while the JSON text is
      // unchanged.
      string grammar = await http.GetStringAsync("api/spotter/ask/grammar", token);
      if (recognizer != null && grammar == grammarJson)
         return recognizer;

      // Takes the first installed recognizer whose culture name starts with "en"; without one,
      // listening silently does not start.
      Recognition::RecognizerInfo? info = Recognition::SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault(r => r.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase));
      if (info is null)
      {
         return null;
      }

      var engine = new Recognition::SpeechRecognitionEngine(info);
      engine.LoadGrammar(BuildGrammar(grammar, info.Culture));
      engine.SpeechRecognized += OnSpeechRecognized;
      engine.SpeechRecognitionRejected += OnSpeechRejected;
      // The fields change only after the new engine is fully set up; a failure before this leaves
      // cleanup to the poll loop's reset.
      recognizer?.Dispose();
      recognizer = engine;
      grammarJson = grammar;
      return engine;
   }

   /// <summary>
   /// Each phrase becomes a choice whose semantic value is its question id, so phrases "gap ahead"
   /// and "who's behind" under id "gap" both yield "gap". A missing questions, id or phrases key
   /// throws.
   /// </summary>
   internal static Recognition::Grammar BuildGrammar(string json, CultureInfo culture)
   {
      JsonNode root = JsonObject.Parse(json)!;
      Recognition::Choices choices = new();
      foreach (JsonObject question in root["questions"]!.AsArray().OfType<JsonObject>())
      {
         string id = (string)question["id"]!;
         foreach (JsonNode phrase in question["phrases"]!.AsArray())
            choices.Add(new Recognition::SemanticResultValue((string)phrase!, id));
      }

      return new Recognition::Grammar(new Recognition::GrammarBuilder(choices) { Culture = culture })
          {
          Name = "Ask Charlie"
          };
   }

   private async Task StartListeningAsync(string micName, CancellationToken token)
   {
      Recognition::SpeechRecognitionEngine? engine = await GetRecognizerAsync(token);
      if (engine is null)
         return;

      listenGeneration++;
      // Cancels any earlier recognition before the input changes; the exception for an idle engine
      // is ignored.
      try { engine.RecognizeAsyncCancel(); } catch (InvalidOperationException) { }

      // A named mic is read as 16 kHz, 16-bit mono; an empty name or a failed open falls back to
      // the default device.
      if (micName.Length > 0 && MicrophoneStream.Open(micName) is MicrophoneStream opened)
      {
         micStream = opened;
         engine.SetInputToAudioStream(opened, new System.Speech.AudioFormat.SpeechAudioFormatInfo(16000,
            System.Speech.AudioFormat.AudioBitsPerSample.Sixteen, System.Speech.AudioFormat.AudioChannel.Mono));
      }
      else
      {
         engine.SetInputToDefaultAudioDevice();
      }

      // Single mode ends after one recognized or rejected phrase.
      engine.RecognizeAsync(Recognition::RecognizeMode.Single);
      listening = true;
      if (!isSpeaking())
         player.Play(ListenBeep, 0.5, () => { });
   }

   private void ResetRecognition()
   {
      listening = false;
      try { micStream?.Dispose(); } catch (Exception) { }
      micStream = null;
      try { recognizer?.Dispose(); } catch (Exception) { }
      recognizer = null;
      // Clearing the stored grammar forces GetRecognizerAsync to build a new engine.
      grammarJson = "";
   }

   private void StopListening()
   {
      listening = false;
      Recognition::SpeechRecognitionEngine? engine = recognizer;
      MicrophoneStream? mic = micStream;
      // With a mic stream, stopping it ends the input and the stream is disposed 3 s later;
      // without one, recognition is stopped after 800 ms unless a newer start has bumped the
      // generation meanwhile.
      if (mic is not null)
      {

         mic.Stop();
         micStream = null;
         Task.Delay(3000).ContinueWith(_ => mic.Dispose(), TaskScheduler.Default);
      }
      else if (engine is not null)
      {
         int gen = listenGeneration;
         Task.Delay(800).ContinueWith(_ =>
         {
            if (gen != listenGeneration)
               return;
            try { engine.RecognizeAsyncStop(); }
            catch (InvalidOperationException) { }
         }, TaskScheduler.Default);
      }
   }

   private async Task PostAnswerAsync(string? id, double confidence)
   {
      // Sent without the shutdown token; HTTP failures and timeouts are dropped.
      try { await http.PostAsJsonAsync("api/spotter/ask", new { id, confidence }); }
      catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
   }

   public void Dispose()
   {
      // Cancels the poll loop before its resources are disposed.
      shutdown.Cancel();
      micStream?.Dispose();
      recognizer?.Dispose();
      player.Dispose();
      http.Dispose();
   }

   /// <summary>
   /// The semantic value is the question id from BuildGrammar; it becomes null if it is not a
   /// string.
   /// </summary>
   private void OnSpeechRecognized(object? sender, Recognition::SpeechRecognizedEventArgs e)
      => _ = PostAnswerAsync(e.Result.Semantics.Value as string, e.Result.Confidence);

   /// <summary>
   /// A rejected phrase is posted as a null id with zero confidence.
   /// </summary>
   private void OnSpeechRejected(object? sender, Recognition::SpeechRecognitionRejectedEventArgs e) => _ = PostAnswerAsync(null, 0);
}
