/*
 * Reinterprets a value's memory as a run of another element type without copying.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FrameBuffering
{
    internal sealed class MemoryAccess
    {
        /// <summary>
        /// Nothing checks length, so it must fit within the storage behind buffer.
        /// </summary>
        internal static ReadOnlySpan<TElement> AsReadOnlySpan<TSource, TElement>(in TSource buffer, int length) => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TSource, TElement>(ref Unsafe.AsRef(in buffer)), length);
        /// <summary>
        /// index counts TElement-sized steps, not TSource-sized ones: index 2 over int elements
        /// lands 8 bytes in.
        /// </summary>
        internal static ref TElement ElementRefAt<TSource, TElement>(ref TSource source, int index) => ref Unsafe.Add(ref Unsafe.As<TSource, TElement>(ref source), index);
    }
}
