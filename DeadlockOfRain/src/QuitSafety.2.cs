/*
 * Init makes two independent process-level changes, each skipped when its LorviroTest switch is
 * off. The first uses Harmony to put a prefix on RoR2's console redirector Disengage that returns
 * false, so the original body never runs. The second finds the loaded Mono runtime module,
 * compares its PE image size and timestamp with one known build, follows a pointer stored at a
 * fixed offset in that module, and checks that it leads to committed executable memory holding an
 * expected 8-byte value. Only then does it make those bytes writable, overwrite the first one,
 * restore the old protection and flush the instruction cache. Every mismatch logs and returns, and
 * exceptions are caught and logged.
 */
using System;
using System.Runtime.InteropServices;
using HarmonyLib;
using RoR2;

namespace DeadlockOfRain
{
    // Keeps RoR2's console redirector from disengaging on the way out, and patches one instruction of a known Mono build's stack overflow recovery.
    public static class QuitSafety
    {
        static void KeepConsoleOnQuit()
        {
            try
            {
                // Found by name through reflection; if the type or its method is missing, the
                // warning path is taken.
                var t = typeof(RoR2Application).Assembly.GetType("RoR2.UnitySystemConsoleRedirector");
                var disengage = t == null ? null : AccessTools.Method(t, "Disengage");
                if (disengage == null)
                {
                    Log.Warn("console fix: RoR2's console redirector not found");
                    return;
                }
                new Harmony("lorviro.deadlockofrain.quitsafety").Patch(original: disengage, prefix: new(typeof(QuitSafety), nameof(SkipDisengage)));
                Log.Info("console fix: applied");
            }
            catch (Exception e)
            {
                Log.Warn("console fix: " + e.Message);
            }
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original method.
        /// </summary>
        static bool SkipDisengage() => false;

        // Only for the one Mono build these values were taken from.
        const int RestoreStackPointerOffset = 0x757488; // RVA
        const ulong RestoreStackPrologue = 2372415452946843733UL;
        const int MonoImageSize = 0xA54000; // PE SizeOfImage at 0x50
        const uint MonoTimeStamp = 0x66FD8CF6; // COFF TimeDateStamp at 0x08

        /// <summary>
        /// Sequential layout matches the Windows MEMORY_BASIC_INFORMATION field order, and the
        /// IntPtr fields take the pointer size of the process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MemoryInfo
        {
            public IntPtr BaseAddress, AllocationBase;
            public uint AllocationProtect;
            public IntPtr RegionSize;
            public uint State, Protect, Type;
        }

        [DllImport("kernel32", SetLastError = true)] static extern bool VirtualProtect(IntPtr addr, UIntPtr size, uint newProtect, out uint oldProtect);
        [DllImport("kernel32")] static extern bool FlushInstructionCache(IntPtr process, IntPtr addr, UIntPtr size);
        [DllImport("kernel32")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string name);
        [DllImport("kernel32")] static extern UIntPtr VirtualQuery(IntPtr addr, out MemoryInfo info, UIntPtr size);

        /// <summary>
        /// Standard Windows MEM_COMMIT, PAGE_EXECUTE* and PAGE_GUARD flag values.
        /// </summary>
        const uint MemCommit = 0x1000, PageExecute = 0x10, PageExecuteRead = 0x20, PageExecuteReadWrite = 0x40, PageExecuteWriteCopy = 0x80, PageGuard = 0x100;

        /// <summary>
        /// True only if the query succeeds, the region is committed, carries one of the given
        /// protection bits, is not a guard page, and holds the whole range: an 8-byte read that
        /// starts 8 bytes before the region's end passes, but one that starts 7 bytes before fails.
        /// </summary>
        static bool Readable(IntPtr addr, int size, uint protectBits) =>
            VirtualQuery(addr, out var m, (UIntPtr)Marshal.SizeOf(typeof(MemoryInfo))) != UIntPtr.Zero
            && m.State == MemCommit
            && (m.Protect & protectBits) != 0
            && (m.Protect & PageGuard) == 0
            && addr.ToInt64() + size <= m.BaseAddress.ToInt64() + m.RegionSize.ToInt64();

        public static void Init()
        {
            if (!LorviroTest.Off("consolefix"))
            {
                KeepConsoleOnQuit();
            }
            if (!LorviroTest.Off("soefix"))
            {
                FixStackOverflowRecovery();
            }
        }

        static void FixStackOverflowRecovery()
        {
            try
            {
                var bdwgc = GetModuleHandleW("mono-2.0-bdwgc.dll");
                if (bdwgc == IntPtr.Zero)
                {
                    Log.Warn("stack overflow fix: Mono not found");
                    return;
                }
                // Offset 0x3C of the DOS header holds the offset of the PE signature, which the
                // next two reads are measured from.
                var pe = Marshal.ReadInt32(bdwgc + 0x3C);
                var stamp = unchecked((uint)Marshal.ReadInt32(bdwgc + pe + 0x08));
                var image = Marshal.ReadInt32(bdwgc + pe + 0x50);
                if (image != MonoImageSize || stamp != MonoTimeStamp)
                {
                    Log.Info($"stack overflow fix: not needed for this Mono build ({image:X}/{stamp:X})");
                    return;
                }
                // The module holds a pointer at this offset, and the code to change is where that
                // pointer leads.
                var addr = Marshal.ReadIntPtr(bdwgc + RestoreStackPointerOffset);
                // Checking the 8 bytes first lets a bad pointer log a warning instead of faulting
                // on the read below.
                if (addr == IntPtr.Zero || !Readable(addr, 8, PageExecute | PageExecuteRead | PageExecuteReadWrite | PageExecuteWriteCopy))
                {
                    Log.Warn("stack overflow fix: Mono's thunk isn't there");
                    return;
                }
                var at = Marshal.ReadInt64(addr);
                // Checked before the expected-value test so that a second run logs that the change
                // is already there instead of reporting unexpected code.
                if (unchecked((ulong)at) == RestoreStackPrologue + 0x3B) // low byte 0x55 already turned into 0x90
                {
                    Log.Info("stack overflow fix: already applied");
                    return;
                }
                if (unchecked((ulong)at) != RestoreStackPrologue)
                {
                    Log.Warn($"stack overflow fix: not applied, unexpected Mono code {at:X16}");
                    return;
                }
                // The page must be writable for the byte write, and the returned old protection is
                // put back straight after.
                if (!VirtualProtect(addr, (UIntPtr)8, 0x40, out var old)) // PAGE_EXECUTE_READWRITE
                {
                    Log.Warn("stack overflow fix: memory is read-only");
                    return;
                }
                // Only the first byte changes, and the other seven stay as they were.
                Marshal.WriteByte(addr, 0x90); // nop
                VirtualProtect(addr, (UIntPtr)8, old, out _);
                // Flushing makes the processor run the new byte rather than a cached copy of the
                // old one.
                FlushInstructionCache(GetCurrentProcess(), addr, (UIntPtr)128);
                Log.Info("stack overflow fix: applied");
            }
            catch (Exception e)
            {
                Log.Warn("stack overflow fix: " + e.Message);
            }
        }
    }
}
