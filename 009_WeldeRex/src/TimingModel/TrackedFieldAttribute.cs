/*
 * Declares an empty marker attribute that the compiler allows only on fields.
 */
using System;

namespace TimingModel;

[AttributeUsage(AttributeTargets.Field)]
internal sealed class TrackedFieldAttribute : Attribute
{
}
