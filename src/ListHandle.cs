using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct ListHandle
{
    /// <summary>
    /// The next link at 0, the previous link at 4 and the entry pointer at 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct Item { }

    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [CLSCompliant(false)]
    public struct Iterator
    {
        /// <summary>
        /// Copying an iterator copies its single four-byte word, so both copies point at the same
        /// node.
        /// </summary>
        [SpecialName]
        public unsafe static void CopyFrom(ListHandle.Iterator* target, ListHandle.Iterator* source)
        {
            *(int*)target = *(int*)source;
        }
    }
}
