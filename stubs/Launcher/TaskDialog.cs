// Stand-in for the Windows Forms task dialog (System.Windows.Forms.TaskDialog, .NET 5 and later, comctl32 v6),
// which neither .NET Framework 4.8 nor Mono has. Showing it fails as it does where comctl32 v6 is missing, so
// callers take their MessageBox fallback. Only the members the launcher calls.
namespace System.Windows.Forms
{
    public enum TaskDialogStartupLocation { CenterOwner }

    public sealed class TaskDialogIcon
    {
        public static readonly TaskDialogIcon Warning = new();
    }

    public sealed class TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        public static TaskDialogButton Cancel { get; } = new("Cancel");
    }

    public sealed class TaskDialogPage
    {
        public string Caption { get; set; } = "";
        public string Heading { get; set; } = "";
        public string Text { get; set; } = "";
        public TaskDialogIcon? Icon { get; set; }
        public List<TaskDialogButton> Buttons { get; } = [];
        public TaskDialogButton? DefaultButton { get; set; }
    }

    public static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page, TaskDialogStartupLocation startupLocation) =>
            throw new InvalidOperationException("The task dialog needs Windows (comctl32 v6).");
    }
}
