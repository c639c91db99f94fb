namespace WeldeRex.Server.Licensing;

/// <summary>
/// Whether this laptop's timing is open to use, and what it is limited to.
///
/// The limits — the watermark, and the ban on exporting raw timing — are decided from
/// the grant's features rather than assumed. A grant with nothing in Features has neither.
/// </summary>
public sealed class LicenceRuntime
{
    public const string ExportRefusedReason = "Export to Excel needs a full licence.";

    /// <summary>
    /// Continuations run off the thread that opens the gate, so code awaiting WhenOpen cannot run
    /// inside OpenNow.
    /// </summary>
    private readonly TaskCompletionSource gate =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private volatile bool open;
    private volatile bool watermark;
    private volatile bool noRawExport;
    private readonly bool autoOpens;
    private volatile string? block;
    private Func<string?>? beforeOpen;

    public LicenceRuntime(bool gated = false)
    {
        // An ungated runtime is open from the start and nothing can close it.
        autoOpens = !gated;
        open = !gated;
        // Nothing to wait for when it is not gated at all.
        if (!gated) gate.TrySetResult();
    }

    public bool Gated => autoOpens == false;
    public bool Open => open;

    /// <summary>
    /// Completes once the gate opens — at once when no gate is configured.
    /// </summary>
    public Task WhenOpen => gate.Task;

    public bool Watermark => watermark;
    public bool NoRawExport => noRawExport;

    /// <summary>Why saving a timing file is refused, or <c>null</c> when it is allowed.</summary>
    public string? ExportRefusal => noRawExport ? ExportRefusedReason : null;

    /// <summary>What is keeping the gate shut right now, for the sign-in page to say.</summary>
    public string? BlockReason => block;

    /// <summary>
    /// Asked before the gate opens. A reason it returns keeps the gate shut;
    /// <b>null</b> lets it open, and so does having no check at all.
    /// </summary>
    public Func<string?>? BeforeOpen
    {
        get => beforeOpen;
        set => beforeOpen = value;
    }

    /// <summary>
    /// Keeps a closed gate shut, and records why for the sign-in page.
    /// </summary>
    public void Block(string reason)
    {
        // Has no effect on an open or ungated runtime; the reason stays set and then keeps OpenNow
        // from opening.
        if (Gated && !open) block = reason;
    }

    public void CloseForSignIn()
    {
        // Closing does not reset WhenOpen; a task that has already completed stays completed.
        if (Gated) open = false;
    }

    public void OpenNow()
    {
        // The check runs only while no block is recorded; a reason it returns is recorded, and the
        // gate stays shut.
        if (block is null && BeforeOpen?.Invoke() is { } reason) Block(reason);
        if (block is not null) return;
        open = true;
        gate.TrySetResult();
    }

    public void SetFeatures(IReadOnlyList<string> features)
    {
        // Each flag is set only by an exact, case-sensitive feature name; an empty list clears
        // both.
        watermark = features.Contains("watermark", StringComparer.Ordinal);
        noRawExport = features.Contains("no_raw_export", StringComparer.Ordinal);
    }
}
