// Stand-in for the C++ runtime's operator new and delete that the native core links against.
// Every struct that the core lays out keeps its pointers in 4-byte slots, so each allocation comes
// from one region reserved once below 0x80000000, where a slot holds the whole address.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    private const uint RegionHint = 0x10000000;
    private const uint RegionSize = 0x10000000;

    private static readonly object regionLock = new object();
    private static unsafe byte* regionStart;
    private static unsafe byte* regionTop;

    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    /// <summary>
    /// First fit over the blocks below regionTop, then a new block at regionTop. Each block has an
    /// 8-byte header: its size with the header at 0 and 1 while in use at 4. Free neighbours are
    /// joined while the blocks are walked.
    /// </summary>
    internal static unsafe void* @new(uint size)
    {
        uint needed = (size + 15) & ~7u;
        lock (regionLock)
        {
            if (regionStart == null)
            {
                // PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE.
                regionStart = (byte*) mmap(new IntPtr(RegionHint), new UIntPtr(RegionSize), 3, 0x4022, -1, IntPtr.Zero);
                if ((long) regionStart == -1 || (ulong) regionStart + RegionSize > 0x80000000)
                {
                    throw new OutOfMemoryException("no region below 0x80000000 for the native core");
                }
                regionTop = regionStart;
            }
            byte* block;
            for (block = regionStart; block < regionTop; block += *((uint*) block))
            {
                if (*((int*) (block + 4)) != 0)
                {
                    continue;
                }
                byte* next;
                while ((next = block + *((uint*) block)) < regionTop && *((int*) (next + 4)) == 0)
                {
                    *((uint*) block) += *((uint*) next);
                }
                uint available = *((uint*) block);
                if (available >= needed)
                {
                    if (available - needed >= 16)
                    {
                        *((uint*) (block + needed)) = available - needed;
                        *((int*) (block + needed + 4)) = 0;
                        *((uint*) block) = needed;
                    }
                    *((int*) (block + 4)) = 1;
                    return block + 8;
                }
            }
            if ((ulong) (regionStart + RegionSize - regionTop) < needed)
            {
                throw new OutOfMemoryException("the native core's region is full");
            }
            block = regionTop;
            regionTop += needed;
            *((uint*) block) = needed;
            *((int*) (block + 4)) = 1;
            return block + 8;
        }
    }

    internal static unsafe void delete(void* b)
    {
        if (b != null)
        {
            lock (regionLock)
            {
                *((int*) ((byte*) b - 4)) = 0;
            }
        }
    }
}
