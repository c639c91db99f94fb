/*
 * Serializes window placement data to indented JSON through a generated context, keeps one shared
 * WebView2 environment for the process, and defines a command value that names an operation on a
 * web page view. SetFolder must run before GetEnvironment, or GetEnvironment throws. The first
 * GetEnvironment call creates the environment's data folder and starts creating the environment.
 * Later calls share that same task until it faults or is cancelled, or until Reset clears it.
 */
#pragma warning disable CA2252
#pragma warning disable WFO5001

using System;
using System.Collections.Generic;
using System.Drawing;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher
{
    [JsonSerializable(typeof(WindowStore), TypeInfoPropertyName = "WindowPlacement")]
    [JsonSourceGenerationOptions(WriteIndented = true)]
    internal sealed partial class WindowPlacementJsonContext : JsonSerializerContext
    {
    }

    static class WebViewEnvironment
    {
        /// <summary>
        /// Only the first SetFolder call sets this; it stays null until then.
        /// </summary>
        private static string folderPath;
        /// <summary>
        /// Cached creation task, so callers in the process share one environment instead of each
        /// creating their own.
        /// </summary>
        private static System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> environmentTask;

        public const string FolderName = "webpages";

        /// <summary>
        /// Later calls are ignored. For example, SetFolder(@"C:\app") and then SetFolder(@"D:\x")
        /// leaves Folder as C:\app\webpages.
        /// </summary>
        public static void SetFolder(string baseFolder)
        {
            if (System.Object.ReferenceEquals(folderPath, null))
                folderPath = System.IO.Path.Combine(baseFolder, FolderName);
        }

        public static string Folder => folderPath;

        public static System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> GetEnvironment()
        {
            if (System.Object.ReferenceEquals(folderPath, null))
                throw new InvalidOperationException("The web page views' folder is not set.");
            var task = environmentTask;
            // A running or completed task is reused. Only a missing, faulted or cancelled task
            // starts a new creation, so a failed startup can be retried by calling again.
            if (!System.Object.ReferenceEquals(task, null) && !task.IsFaulted && !task.IsCanceled)
                return environmentTask;
            return environmentTask = CreateEnvironmentAsync(folderPath);
        }

        private static async System.Threading.Tasks.Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateEnvironmentAsync(string folder)
        {
            // The data folder must exist before the environment uses it; CreateDirectory does
            // nothing if the folder is already there.
            System.IO.Directory.CreateDirectory(folder);
            // Every constructor argument is left at its default except crash reporting, which is
            // switched on afterwards.
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(null, null, null, false, null)
            {
                IsCustomCrashReportingEnabled = true
            };
            // A null browser folder lets WebView2 pick the installed runtime; user data goes into
            // the given folder.
            return await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, folder, options);
        }

        public static void Reset()
        {
            // Folder is kept; only the cached task is dropped, so the next GetEnvironment creates
            // a new environment.
            environmentTask = null;
        }
    }

    sealed class WebPageCommand : IEquatable<WebPageCommand>
    {
        /// <summary>
        /// When they are omitted, the command has no URL, a zoom of 1 and no rectangle.
        /// </summary>
        public WebPageCommand(CommandOp Op, string Id, Uri Url = null, double Zoom = 1, Rectangle? Rect = null)
        {
            this.Op = Op;
            this.Id = Id;
            this.Url = Url;
            this.Zoom = Zoom;
            this.Rect = Rect;
        }

        /// <summary>
        /// Equality and hashing include this type, so only commands of the same type compare equal.
        /// </summary>
        private Type EqualityContract
        {
            get { return typeof(WebPageCommand); }
        }

        public CommandOp Op { get; init; }

        public string Id { get; init; }

        public Uri Url { get; init; }

        public double Zoom { get; init; }

        public Rectangle? Rect { get; init; }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("WebPageCommand");
            builder.Append(" { ");
            // PrintMembers returns true, so a space always separates the members from the closing
            // brace.
            if (this.PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            // On very deep recursion this throws InsufficientExecutionStackException instead of
            // overflowing the stack.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Op = ");
            builder.Append(Op.ToString());
            builder.Append(", Id = ");
            builder.Append(Id);
            builder.Append(", Url = ");
            // A null Url or Rect prints as empty text, giving "Url = , ".
            builder.Append(Url);
            builder.Append(", Zoom = ");
            builder.Append(Zoom.ToString());
            builder.Append(", Rect = ");
            builder.Append(Rect.ToString());
            return true;
        }

        public static bool operator !=(WebPageCommand left, WebPageCommand right)
        {
            return !(left == right);
        }

        public static bool operator ==(WebPageCommand left, WebPageCommand right)
        {
            // Two nulls are equal; a null on only one side is unequal, and Equals is never called
            // on a null.
            return System.Object.ReferenceEquals(left, right) || !System.Object.ReferenceEquals(left, null) && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds each field's hash into the running value by multiplying by a constant and
            // adding. Null Id or Url hash to 0, so equal commands always get equal hashes.
            return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<CommandOp>.Default.GetHashCode(Op)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Id)) * -1521134295 + EqualityComparer<Uri>.Default.GetHashCode(Url)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Zoom)) * -1521134295 + EqualityComparer<Rectangle?>.Default.GetHashCode(Rect));
        }

        public override bool Equals(object @obj)
        {
            return Equals(@obj as WebPageCommand);
        }

        public bool Equals(WebPageCommand? @other)
        {
            // EqualityComparer<double> treats NaN as equal to NaN, so two commands with a NaN zoom
            // can still compare equal.
            return System.Object.ReferenceEquals(this, @other) || !System.Object.ReferenceEquals(@other, null) && EqualityContract == @other.EqualityContract && EqualityComparer<CommandOp>.Default.Equals(Op, @other.Op) && EqualityComparer<string>.Default.Equals(Id, @other.Id) && EqualityComparer<Uri>.Default.Equals(Url, @other.Url) && EqualityComparer<double>.Default.Equals(Zoom, @other.Zoom) && EqualityComparer<Rectangle?>.Default.Equals(Rect, @other.Rect);
        }

        public WebPageCommand Clone()
        {
            // Makes a shallow copy: the Uri reference is shared, and the Rectangle value is
            // copied.
            return new WebPageCommand(this);
        }

        private WebPageCommand(WebPageCommand @original)
        {
            Op = @original.Op;
            Id = @original.Id;
            Url = @original.Url;
            Zoom = @original.Zoom;
            Rect = @original.Rect;
        }

        public void Deconstruct(out CommandOp Op, out string Id, out Uri? Url, out double Zoom, out Rectangle? Rect)
        {
            Op = this.Op;
            Id = this.Id;
            Url = this.Url;
            Zoom = this.Zoom;
            Rect = this.Rect;
        }
    }
}
