using System.Collections.ObjectModel;

namespace WeldeRex.Connectors.IRacing.Session;

/// <summary>A read-only view over a list the parser built, so callers cannot change the parsed session.</summary>
public sealed class ReadOnlyListView<T>(IList<T> list) : ReadOnlyCollection<T>(list);
