using System.Collections.ObjectModel;

namespace WeldeRex.Connectors.Natsoft.Replay;

/// <summary>A read-only list over an array nobody else holds.</summary>
public sealed class FrozenList<T>(T[] items) : ReadOnlyCollection<T>(items);
