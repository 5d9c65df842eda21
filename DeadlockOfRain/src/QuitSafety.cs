/*
 * Applies two process-level patches at startup, each wrapped so that a failure only logs a
 * warning. One uses Harmony to make RoR2's console redirector skip Disengage, so its console
 * window stays up when the app quits. The other finds the loaded Mono runtime and matches its PE
 * timestamp and image size against one known build. It then checks a code pointer at a fixed
 * offset and the eight bytes it points to, and overwrites the first of those bytes in place. Init
 * runs both, and LorviroTest.Off can switch off either one.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using DeadlockOfRain.Sheets;
using HarmonyLib;
using RoR2;
using R2API;
using UnityEngine;

namespace DeadlockOfRain
{
    public static class QuitSafety
    {
        /// <summary>
        /// The offset, the expected code bytes, the image size and the timestamp all belong to the
        /// single Mono build matched below; on any other build none of them is used.
        /// </summary>
        const int RestoreStackPointerOffset = 0x757488;
        const ulong RestoreStackPrologue = 2372415452946843733UL;
        const int MonoImageSize = 0xA54000;
        const uint MonoTimeStamp = 0x66FD8CF6;

        [DllImport("kernel32", SetLastError = true)] static extern bool VirtualProtect(IntPtr addr, UIntPtr size, uint newProtect, out uint oldProtect);
        [DllImport("kernel32")] static extern bool FlushInstructionCache(IntPtr process, IntPtr addr, UIntPtr size);
        [DllImport("kernel32")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string name);

        [DllImport("kernel32")] static extern UIntPtr VirtualQuery(IntPtr addr, out MemoryInfo info, UIntPtr size);
        [StructLayout(LayoutKind.Sequential)]
        struct MemoryInfo { public IntPtr BaseAddress, AllocationBase; public uint AllocationProtect; public IntPtr RegionSize; public uint State, Protect, Type; }

        /// <summary>
        /// VirtualQuery describes the region that holds addr. The region is accepted only when its
        /// State is 0x1000, its protection shares a bit with protectBits and lacks 0x100, and addr
        /// plus size ends inside it. A failed query returns false, which lets the later ReadInt64
        /// go ahead only on memory that answered these checks.
        /// </summary>
        static bool Readable(IntPtr addr, int size, uint protectBits)
        {
            if (VirtualQuery(addr, out var info, (UIntPtr)Marshal.SizeOf(typeof(MemoryInfo))) == UIntPtr.Zero) return false;
            long end = info.BaseAddress.ToInt64() + info.RegionSize.ToInt64();
            return info.State == 0x1000 && (info.Protect & protectBits) != 0 && (info.Protect & 0x100) == 0 && addr.ToInt64() + size <= end;
        }

        public static void Init()
        {
            // Each patch is skipped when LorviroTest.Off returns true for its key; the two are
            // independent.
            if (!LorviroTest.Off("consolefix")) KeepConsoleOnQuit();
            if (!LorviroTest.Off("soefix")) FixStackOverflowRecovery();
        }

        static void KeepConsoleOnQuit()
        {
            try
            {   // RoR2's own console window disappears when the app closes; we don't want that
                var type = typeof(RoR2Application).Assembly.GetType("RoR2.UnitySystemConsoleRedirector");
                var disengage = type == null ? null : AccessTools.Method(type, "Disengage");
                if (disengage == null)
                {
                    Log.Warn("console fix: RoR2's console redirector not found");
                    return;
                }
                // Only Disengage is patched, and a failure here is caught and logged, leaving the
                // redirector as it was.
                new Harmony("lorviro.deadlockofrain.quitsafety").Patch(disengage,
                    prefix: new HarmonyMethod(typeof(QuitSafety), "SkipDisengage"));
                Log.Info("console fix: applied");
            }
            catch (Exception e) { Log.Warn("console fix: " + e.Message); }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so Disengage never runs.
        /// </summary>
        static bool SkipDisengage() { return false; }

        // On the main thread Mono's stack overflow handling restores the stack pointer from the faulting
        // thread's context and the process dies instead of getting a managed exception. Patch that one
        // function in the known Mono build: timestamp + image size gate the build, the byte signature
        // is a sanity check only.
        static void FixStackOverflowRecovery()
        {
            try
            {
                IntPtr mono = GetModuleHandleW("mono-2.0-bdwgc.dll");
                if (mono == IntPtr.Zero) { Log.Warn("stack overflow fix: Mono not found"); return; }
                // By the PE format, offset 0x3C of the image holds the header offset; the
                // timestamp sits 8 bytes and the image size 80 bytes into that header.
                int pe = Marshal.ReadInt32(mono + 0x3C);
                uint stamp = (uint)Marshal.ReadInt32(mono + pe + 8);
                int imgSize = Marshal.ReadInt32(mono + pe + 80);
                // exact build only; on any other build doing nothing is what's safe
                if (imgSize != MonoImageSize || stamp != MonoTimeStamp)
                {
                    Log.Info($"stack overflow fix: not needed for this Mono build ({imgSize:X}/{stamp:X})");
                    return;
                }
                // The fixed offset holds a pointer to the function, not its code. The pointer is
                // dereferenced, and its target is checked readable with bits 0xF0 before eight
                // bytes are read.
                IntPtr thunk = Marshal.ReadIntPtr(mono + RestoreStackPointerOffset);
                if (thunk == IntPtr.Zero || !Readable(thunk, 8, 0xF0))
                {
                    Log.Warn("stack overflow fix: Mono's thunk isn't there");
                    return;
                }
                ulong head = (ulong)Marshal.ReadInt64(thunk);
                // On little-endian x86 the lowest byte is the first in memory, so the expected
                // bytes with only that byte set to 0x90 mean the write already happened; it
                // returns without writing again.
                if (head == ((RestoreStackPrologue & ~0xFFUL) | 0x90)) { Log.Info("stack overflow fix: already applied"); return; }
                if (head != RestoreStackPrologue) { Log.Warn($"stack overflow fix: not applied, unexpected Mono code {head:X16}"); return; }
                // Protection is opened for the eight bytes and one byte is written. The old
                // protection is then restored, and the instruction cache is flushed so the CPU
                // does not run stale code.
                if (!VirtualProtect(thunk, (UIntPtr)8, 0x40, out uint oldProtect)) { Log.Warn("stack overflow fix: memory is read-only"); return; }
                Marshal.WriteByte(thunk, 0x90);
                VirtualProtect(thunk, (UIntPtr)8, oldProtect, out _);
                FlushInstructionCache(GetCurrentProcess(), thunk, (UIntPtr)0x80);
                Log.Info("stack overflow fix: applied");
            }
            catch (Exception e) { Log.Warn("stack overflow fix: " + e.Message); }
        }
    }
}
