/*
 * Immutable result holding a success flag, error text and a read-only list of change strings.
 */
using System.Collections.Generic;

namespace WeldeRex.Tracks;

public sealed record AssignOutcome(bool Ok, string Error, IReadOnlyList<string> Changes);
