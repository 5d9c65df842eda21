using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DeadlockOfRain;

/// <summary>
/// The hero voices, straight from the cached Deadlock sounds. They go to the Windows audio API directly — one
/// thread, our own header structs, a 4-buffer ring — mixed from every playing voice.
/// </summary>
public static class DeadlockAudio
{
    /// <summary>
    /// Samples are already at 44.1 kHz, and L and R have the same length.
    /// </summary>
    private sealed class Clip
    {
        public short[] L;
        public short[] R;            // the same array as L for a mono clip
        public int Take = -1;        // the take number from the file name; -1 = unknown
    }

    /// <summary>
    /// pos is the next frame of the clip and is advanced only by the mixer under gate. id is unique
    /// and never 0.
    /// </summary>
    private sealed class Voice
    {
        public Clip clip;
        public int pos;
        public float vol, pan;
        public bool loop;
        public int id;
    }

    private sealed class Event
    {
        public float volume;
        public List<Clip> clips = new();
    }

    /// <summary>the sounds, swapped whole once the audio thread has read them</summary>
    private static volatile Dictionary<string, Event> events = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Voice> voices = new();
    private static readonly object gate = new();
    private static readonly System.Random rng = new();
    /// <summary>
    /// 882 frames at 44100 Hz is 20 ms, so four queued buffers hold about 80 ms.
    /// </summary>
    private const int Rate = 44100, BufferFrames = 882, Buffers = 4; // 20 ms

    /// <summary>the master level the mixer reads every buffer: this thread must not touch Unity objects</summary>
    private static volatile float masterVolume = 1f;
    private static Thread thread;
    private static volatile bool running;
    private static IntPtr device;
    /// <summary>
    /// Starts at 1, so 0 is free to mean "nothing plays". It is only incremented under gate.
    /// </summary>
    private static int nextId = 1;

    /// <summary>starts the mixer thread when the cache holds sounds</summary>
    public static void Init()
    {
        try
        {
            // Only checks that the index exists. The index is read on the mixer thread, so startup
            // is not held up by it.
            if (!System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.Combine(DeadlockCache.Dir ?? "", "sounds"), "sounds.json")))
            {
                Log.Warn("no Deadlock sounds in cache");
                return;
            }
            // Set before Start, because Run and LoadIndex quit as soon as they see it false.
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "DeadlockAudio" };
            thread.Start();
            RoR2.RoR2Application.onUpdate += UpdateVolume;
            Application.quitting += Shutdown;
        }
        catch (Exception e) { Log.Warn("Deadlock audio disabled: " + e.Message); }
    }

    /// <summary>
    /// Stop the mixer thread, waiting for it at most 500 ms; the thread frees its buffers as it ends.
    /// </summary>
    public static void Shutdown()
    {
        running = false;
        var t = thread;
        // Cleared first, so a second call returns early.
        thread = null;
        if (t == null) return;
        bool joined = false;
        try { joined = !t.IsAlive || t.Join(500); } catch { }
        Log.Info("Deadlock audio stopped" + (joined ? "" : " (mixer thread still busy)"));
    }

    /// <summary>the game volume (on the main thread: the Unity console is not a thing the audio thread can read)</summary>
    private static void UpdateVolume()
    {
        // Runs once a second rather than every frame.
        if (Time.unscaledTime < nextVolumeCheck) return;
        nextVolumeCheck = Time.unscaledTime + 1f;
        float v = 1f;
        try
        {
            var c = RoR2.Console.instance;
            if (c)
            {
                var master = c.FindConVar("volume_master");
                var sfx = c.FindConVar("volume_sfx");
                // The convars are percentages. Master 50 and sfx 80 give 0.5 * 0.8 = 0.4.
                if (master != null && float.TryParse(master.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float m)) v *= m / 100f;
                if (sfx != null && float.TryParse(sfx.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s)) v *= s / 100f;
            }
        }
        catch { }
        // silent while the game is unfocused
        if (!Application.isFocused) v *= 0f;
        // For example, 0.4 * a setting of 1 * 0.55 gives 0.22.
        masterVolume = v * Mathf.Clamp01(Plugin.Volume.Value) * 0.55f;
    }
    private static float nextVolumeCheck;

    private static void LoadIndex()
    {
        string root = System.IO.Path.Combine(DeadlockCache.Dir ?? "", "sounds");
        string idx = System.IO.Path.Combine(root, "sounds.json");
        if (!System.IO.File.Exists(idx)) { Log.Warn("no Deadlock sounds in cache"); return; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var built = new Dictionary<string, Event>(StringComparer.OrdinalIgnoreCase);
        // Hand scan of the index: each event's name, its "volume" and the list of its clip files.
        var text = System.IO.File.ReadAllText(idx);
        int i = 0;
        while (true)
        {
            // Any quoted string followed by a brace block is taken as an event name. The scan
            // resumes after that block.
            int q1 = text.IndexOf('"', i); if (q1 < 0) break;
            int q2 = text.IndexOf('"', q1 + 1);
            string name = text.Substring(q1 + 1, q2 - q1 - 1);
            // The body ends at the first '}', so an event block cannot hold nested braces.
            int b1 = text.IndexOf('{', q2), b2 = text.IndexOf('}', b1);
            if (b1 < 0 || b2 < 0) break;
            string body = text.Substring(b1, b2 - b1);
            var evt = new Event { volume = 1f };
            int vi = body.IndexOf("\"volume\"", StringComparison.Ordinal);
            if (vi >= 0)
            {
                int col = body.IndexOf(':', vi);
                int vend = body.IndexOfAny(new[] { ',', '\n', '}' }, col + 1);
                if (vend < 0) vend = body.Length;
                // A value that fails to parse leaves volume at 0, which Play later raises to 0.2.
                float.TryParse(body.Substring(col + 1, vend - col - 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out evt.volume);
            }
            // The clip list is the first [...] inside the block.
            int r1 = body.IndexOf('['), r2 = body.IndexOf(']', r1);
            foreach (var tok in body.Substring(r1 + 1, r2 - r1 - 1).Split(','))
            {
                string f = tok.Trim().Trim('"');
                if (f.Length == 0) continue;
                var c = ReadWav(System.IO.Path.Combine(root, f));
                if (c != null)
                {
                    string fn = System.IO.Path.GetFileNameWithoutExtension(f);      // vo_bebop_selectionwickedsick_02 -> 2
                    // The take is the text after the last '_'. If that is not a number, Take stays
                    // -1.
                    if (int.TryParse(fn.Substring(fn.LastIndexOf('_') + 1), out int tk)) c.Take = tk;
                    evt.clips.Add(c);
                }
            }
            // Events with no readable clip are left out, so Has is false for them.
            if (evt.clips.Count > 0) built[name] = evt;
            i = b2 + 1;
            // When stopped mid-scan, events is never replaced.
            if (!running) return;
        }
        // Published whole in one write, so readers never see a half-built map.
        events = built;
        Log.Info($"Deadlock sounds: {built.Count} events loaded ({sw.Elapsed.TotalSeconds:F1} s, on the audio thread)");
    }

    /// <summary>16-bit PCM, any rate (linear resample) and channel count ≤ 2, loaded at 44.1k stereo</summary>
    private static Clip ReadWav(string file)
    {
        try
        {
            using var br = new System.IO.BinaryReader(System.IO.File.OpenRead(file));
            // Skips the 12-byte RIFF header.
            br.ReadBytes(12);
            int ch = 1, rate = Rate, bits = 16;
            byte[] data = null;
            // Stops once fewer than 8 bytes remain, which is too few for a chunk header.
            while (br.BaseStream.Position < br.BaseStream.Length - 8)
            {
                string id = new string(br.ReadChars(4));
                int size = br.ReadInt32();
                // The fields are format tag, channels, rate, byte rate, block align and bits.
                // Anything past 16 bytes is skipped.
                if (id == "fmt ") { br.ReadInt16(); ch = br.ReadInt16(); rate = br.ReadInt32(); br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16(); br.ReadBytes(size - 16 + (size & 1)); }
                else if (id == "data") { data = br.ReadBytes(size); break; }
                else br.ReadBytes(size + (size & 1));
            }
            if (data == null || bits != 16) return null;   // other sample formats are skipped silently
            int frames = data.Length / 2 / ch;
            // long keeps frames * 44100 from overflowing. For example, 1000 frames at 22050 Hz
            // give 2000 frames.
            int outLen = (int)((long)frames * Rate / rate);
            var src = new short[frames * ch];
            Buffer.BlockCopy(data, 0, src, 0, frames * ch * 2);
            var c = new Clip { L = new short[outLen] };
            // A mono clip shares one array, so the mixer reads R the same way for both kinds.
            c.R = ch == 1 ? c.L : new short[outLen];
            if (rate == Rate)
                for (int n = 0; n < outLen; n++) { c.L[n] = src[n * ch]; if (ch > 1) c.R[n] = src[n * ch + 1]; }
            else
                for (int n = 0; n < outLen; n++)
                {
                    // Blends source frames k and k1 by fraction f. At 22050 Hz, n = 3 gives q =
                    // 1.5, halfway between frames 1 and 2. k1 stops at the last frame.
                    double q = n * (double)rate / Rate; int k = (int)q; float f = (float)(q - k); int k1 = Math.Min(k + 1, frames - 1);
                    c.L[n] = (short)(src[k * ch] * (1 - f) + src[k1 * ch] * f);
                    if (ch > 1) c.R[n] = (short)(src[k * ch + 1] * (1 - f) + src[k1 * ch + 1] * f);
                }
            return c;
        }
        catch { return null; }
    }

    /// <summary>
    /// "none" never plays. Reads the current map without taking the lock.
    /// </summary>
    public static bool Has(string ev) => ev != null && ev != "none" && events.ContainsKey(ev);
    public static bool Loaded => events.Count > 0;

    /// <summary>The take numbers of an event's clips, in order; empty if the event is unknown.</summary>
    public static List<int> Takes(string ev)
    {
        var r = new List<int>();
        if (Has(ev)) foreach (var c in events[ev].clips) r.Add(c.Take);
        return r;
    }

    /// <summary>
    /// Play one Deadlock event at <paramref name="at"/> (world space; null = flat, as the UI is) and return the
    /// voice id for <see cref="Stop"/>, or 0 when nothing plays.
    /// </summary>
    public static int Play(string ev, Vector3? at = null, bool loop = false, float gain = 1f, int take = -1)
    {
        // Returns 0 until the mixer is running and the sounds are loaded.
        if (!running || !Has(ev)) return 0;
        var s = events[ev];
        // The event volume is kept in 0.2..2 before gain is applied.
        float v = Mathf.Clamp(s.volume, 0.2f, 2f) * gain;
        float pan = 0f;
        if (at.HasValue)
        {
            var cam = Camera.main;
            if (cam)
            {
                var d = at.Value - cam.transform.position;
                float dist = d.magnitude;
                // For example, at 55 m the level is 1 - 45/90 = 0.5.
                v *= Mathf.Clamp01(1f - Mathf.Max(0f, dist - 10f) / 90f);   // 10 m full, 100 m silent
                // Positive pan means the source is to the camera's right. The range is -0.6..0.6.
                pan = Mathf.Clamp(Vector3.Dot(d.normalized, cam.transform.right), -1f, 1f) * 0.6f;
            }
        }
        // Nearly silent voices are not started, and 0 is returned.
        if (v <= 0.01f) return 0;
        lock (gate)
        {
            // Voices are appended, so index 0 is the oldest. There are never more than 25 voices.
            if (voices.Count > 24) voices.RemoveAt(0);
            // A requested take that is missing falls back to a random clip.
            var chosen = take >= 0 ? s.clips.Find(c => c.Take == take) : null;
            var voice = new Voice { clip = chosen ?? s.clips[rng.Next(s.clips.Count)], vol = v, pan = pan, loop = loop, id = nextId++ };
            voices.Add(voice);
            Played++;
            return voice.id;
        }
    }

    /// <summary>whether the voice is still playing</summary>
    public static bool IsPlaying(int id)
    {
        if (id == 0) return false;
        // False once the voice has finished, been stopped or been dropped as the oldest.
        lock (gate) return voices.Exists(v => v.id == id);
    }

    /// <summary>cut a voice off</summary>
    public static void Stop(int id)
    {
        if (id == 0) return;
        lock (gate) voices.RemoveAll(v => v.id == id);
    }
    public static int Played;

    // The mixer output: plain 16-bit stereo PCM at 44.1 k.
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx { public short wFormatTag, nChannels; public int nSamplesPerSec, nAvgBytesPerSec; public short nBlockAlign, wBitsPerSample, cbSize; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr { public IntPtr lpData; public int dwBufferLength, dwBytesRecorded; public IntPtr dwUser; public int dwFlags, dwLoops; public IntPtr lpNext, reserved; }

    [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr hwo, int dev, ref WaveFormatEx fmt, IntPtr cb, IntPtr inst, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr hwo);
    [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr hwo);

    /// <summary>
    /// Reads the sounds, then mixes the voices into a ring of buffers, reusing each buffer once WHDR_DONE is set;
    /// the device is reset, closed and the buffers freed when the thread stops.
    /// </summary>
    private static void Run()
    {
        try { LoadIndex(); } catch (Exception e) { Log.Warn("Deadlock sounds not read: " + e.Message); }
        if (!running || events.Count == 0) { running = false; return; }
        // Tag 1 is PCM. Block align 4 is 2 channels of 2 bytes.
        var fmt = new WaveFormatEx { wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate, wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = Rate * 4 };
        // Device -1 is the wave mapper. Flags 0 mean no callback, so finished buffers are found by
        // polling WHDR_DONE.
        if (waveOutOpen(out device, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) { running = false; Log.Warn("waveOutOpen failed; Deadlock sounds off"); return; }
        int hdrSize = Marshal.SizeOf(typeof(WaveHdr)), bytes = BufferFrames * 4;
        var hdrs = new IntPtr[Buffers]; var bufs = new IntPtr[Buffers];
        // Scratch arrays are reused for every buffer, so the loop does not allocate.
        var work = new short[BufferFrames * 2];
        var mixL = new float[BufferFrames]; var mixR = new float[BufferFrames];
        for (int b = 0; b < Buffers; b++)
        {
            bufs[b] = Marshal.AllocHGlobal(bytes);
            hdrs[b] = Marshal.AllocHGlobal(hdrSize);
            // Each buffer starts flagged done, so the first pass fills all four.
            Marshal.StructureToPtr(new WaveHdr { lpData = bufs[b], dwBufferLength = bytes, dwFlags = 1 /*WHDR_DONE*/ }, hdrs[b], false);
        }
        // The driver sets dwFlags in unmanaged memory, so it is read at its offset rather than
        // through a marshalled copy.
        int hdrFlags = (int)Marshal.OffsetOf(typeof(WaveHdr), "dwFlags");
        var prepared = new bool[Buffers];
        try
        {
        while (running)
        {
            bool busy = false;
            for (int b = 0; b < Buffers; b++)
            {
                if ((Marshal.ReadInt32(hdrs[b], hdrFlags) & 1) == 0) continue; // WHDR_DONE
                // A header is unprepared before its buffer is rewritten and prepared again.
                if (prepared[b]) { waveOutUnprepareHeader(device, hdrs[b], hdrSize); prepared[b] = false; }
                Array.Clear(mixL, 0, BufferFrames); Array.Clear(mixR, 0, BufferFrames);
                float vol = masterVolume;
                lock (gate)
                {
                    // Walks backwards so that RemoveAt does not skip a voice.
                    for (int v = voices.Count - 1; v >= 0; v--)
                    {
                        var vc = voices[v];
                        // Panning cuts only the far side. Pan 0.6 gives left 0.4 and right 1.
                        // Dividing by 32768 scales the samples to -1..1.
                        float gl = vc.vol * vol * (1f - Math.Max(0f, vc.pan)) / 32768f, gr = vc.vol * vol * (1f + Math.Min(0f, vc.pan)) / 32768f;
                        var c = vc.clip; int n = c.L.Length;
                        for (int f = 0; f < BufferFrames; f++)
                        {
                            // A looping voice wraps to its start. Otherwise the rest of the buffer
                            // stays silent.
                            if (vc.pos >= n) { if (!vc.loop) break; vc.pos = 0; }
                            mixL[f] += c.L[vc.pos] * gl; mixR[f] += c.R[vc.pos] * gr; vc.pos++;
                        }
                        if (!vc.loop && vc.pos >= n) voices.RemoveAt(v);
                    }
                }
                for (int f = 0; f < BufferFrames; f++)
                {
                    // Clamped because several voices can add past full scale, which would wrap in
                    // the short cast.
                    work[f * 2] = (short)(Math.Max(-1f, Math.Min(1f, mixL[f])) * 32767);
                    work[f * 2 + 1] = (short)(Math.Max(-1f, Math.Min(1f, mixR[f])) * 32767);
                }
                Marshal.Copy(work, 0, bufs[b], work.Length);
                // Flags are cleared so that WHDR_DONE shows again only once the driver has played
                // this buffer.
                Marshal.WriteInt32(hdrs[b], hdrFlags, 0);
                waveOutPrepareHeader(device, hdrs[b], hdrSize); prepared[b] = true;
                waveOutWrite(device, hdrs[b], hdrSize);
                busy = true;
            }
            // Sleeps only when no buffer was free.
            if (!busy) Thread.Sleep(4);
        }
        }
        finally
        {
        // the reset is the last step, only when the mixer stops
        waveOutReset(device);
        // After the reset every queued buffer is back, so it can be unprepared.
        for (int b = 0; b < Buffers; b++) if (prepared[b]) waveOutUnprepareHeader(device, hdrs[b], hdrSize);
        waveOutClose(device); device = IntPtr.Zero;
        // The memory is freed only after the device is closed.
        for (int b = 0; b < Buffers; b++) { Marshal.FreeHGlobal(hdrs[b]); Marshal.FreeHGlobal(bufs[b]); }
        }
    }
}
