/*
 * Plays named sound events from the local Deadlock cache through a background mixer that feeds a
 * winmm wave-out device. Init reads sounds.json, decodes each listed 16-bit WAV into float stereo
 * resampled to 44.1 kHz, and starts the mixer thread only if at least one event loaded. Play adds
 * a voice to the shared list under the gate lock, and the mixer thread sums all voices into four
 * rotating 20 ms buffers. Once a second on the game's update, UpdateVolume recomputes a master
 * volume that the mixer reads once per buffer. Shutdown clears the running flag, and the mixer
 * then closes the device and frees its buffers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using RoR2;
using RoR2.ConVar;
using UnityEngine;

namespace DeadlockOfRain {
    /// <summary>Deadlock's sounds, read from the local cache as listed in the sound manifest and mixed on a
    /// background thread to a winmm wave-out device.</summary>
    public static class DeadlockAudio {
        /// <summary>
        /// L and R hold one float per frame at Rate; for a mono file R is the same array as L. Take
        /// stays -1 unless the file name ends in a number.
        /// </summary>
        sealed class Clip { public float[] L, R; public int Take = -1; }
        /// <summary>
        /// Holds every readable clip of one named event plus the event's volume from the manifest,
        /// which defaults to 1.
        /// </summary>
        sealed class Event {
            public List<Clip> clips = new List<Clip>();
            public float volume;
        }
        /// <summary>
        /// One playing instance: pos is the next frame to mix, pan runs from -1 (left) to 1
        /// (right), and id is the handle Play returns.
        /// </summary>
        sealed class Voice {
            public Clip clip;
            public int pos;
            public float vol, pan;
            public bool loop;
            public int id;
        }

        /// <summary>
        /// Every clip is resampled to this rate when loaded, so the mixer steps one clip frame per
        /// output frame.
        /// </summary>
        const int Rate = 44100;
        const int BufferFrames = 882;                 // 20 ms per buffer
        /// <summary>
        /// Up to four buffers can be queued at once, so about 80 ms of mixed audio can be ahead of
        /// the device.
        /// </summary>
        const int Buffers = 4;

        /// <summary>
        /// Event names match case-insensitively; only LoadIndex fills this, before the mixer thread
        /// starts.
        /// </summary>
        static readonly Dictionary<string, Event> events = new Dictionary<string, Event>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Voice> voices = new List<Voice>();
        /// <summary>
        /// Guards the voice list and each voice's position, which Play, Stop and IsPlaying touch
        /// from the caller's thread while the mixer thread reads them.
        /// </summary>
        static readonly object gate = new object();
        static readonly System.Random rng = new System.Random();
        static Thread thread;
        /// <summary>
        /// Volatile so the mixer loop sees Shutdown's write; while it is false, Play returns 0.
        /// </summary>
        static volatile bool running;
        static IntPtr device;
        /// <summary>
        /// Written on the main thread by UpdateVolume and read once per buffer by the mixer thread.
        /// </summary>
        static volatile float masterVolume = 1f;
        /// <summary>
        /// Starts at 1 so that 0 can mean that no voice was started; it is only incremented under
        /// the gate lock.
        /// </summary>
        static int nextId = 1;
        public static int Played;

        #region winmm

        /// <summary>
        /// Sequential layout, so the fields line up with winmm's WAVEFORMATEX.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WaveFormatEx {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }
        /// <summary>
        /// Sequential layout, so the fields line up with winmm's WAVEHDR; the mixer polls dwFlags
        /// in unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WaveHdr {
            public IntPtr lpData;
            public int dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }
        /// <summary>
        /// Device -1 is the wave mapper; a zero callback and zero flags mean no notification, so
        /// the mixer polls each buffer's done flag.
        /// </summary>
        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr hwo, int dev, ref WaveFormatEx fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr hwo);

        #endregion

        #region Content

        /// <summary>
        /// If the manifest yields no events, no thread or hooks are set up and Play returns 0 from
        /// then on; any exception leaves audio off with a warning.
        /// </summary>
        public static void Init() {
            try {
                LoadIndex();
                if (events.Count == 0) return;
                running = true;
                thread = new Thread(Run) { IsBackground = true, Name = "DeadlockAudio" };
                thread.Start();
                RoR2Application.onUpdate += UpdateVolume;
                Application.quitting += Shutdown;
            } catch (Exception e) { Log.Warn("Deadlock audio disabled: " + e.Message); }
        }

        /// <summary>
        /// Swapping the thread field to null makes a second call return at once; the join waits at
        /// most 500 ms, and the mixer's finally block closes the device when its loop ends.
        /// </summary>
        public static void Shutdown() {
            running = false;
            Thread t = thread; thread = null;
            if (t == null) return;
            bool done = false;
            try { done = !t.IsAlive || t.Join(500); } catch { }
            Log.Info("Deadlock audio stopped" + (done ? "" : " (mixer thread still busy)"));
        }

        /// <summary>Master = the game's master and sfx volume times the plugin's Volume setting (clamped to 1).</summary>
        static void UpdateVolume() {
            // Uses unscaled time, so the check keeps running while the game is paused or time is
            // slowed.
            if (Time.unscaledTime < nextVolumeCheck) return;
            nextVolumeCheck = Time.unscaledTime + 1f;
            float v = 1f;
            try {
                RoR2.Console c = RoR2.Console.instance;
                if (c) {
                    BaseConVar master = c.FindConVar("volume_master"), sfx = c.FindConVar("volume_sfx");
                    // The convars hold percentages, so "50" becomes a factor of 0.5; a value that
                    // fails to parse leaves the factor unchanged.
                    if (master != null && float.TryParse(master.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float m)) v *= m / 100f;
                    if (sfx != null && float.TryParse(sfx.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) v *= s / 100f;
                }
            } catch { }
            if (!Application.isFocused) v *= 0f;   // silent in the background
            // Example: master 100, sfx 50, Volume 1 gives 1 × 0.5 × 1 × 0.55 = 0.275.
            masterVolume = v * Mathf.Clamp01(Plugin.Volume.Value) * 0.55f;
        }
        static float nextVolumeCheck;

        /// <summary>
        /// Scans the manifest by hand: each quoted string is an event name, its body runs from the
        /// next '{' to the next '}', and the body's bracketed list names WAV files relative to the
        /// sounds folder.
        /// </summary>
        static void LoadIndex() {
            string root = Path.Combine(DeadlockCache.Dir ?? "", "sounds");
            string file = Path.Combine(root, "sounds.json");
            if (!File.Exists(file)) { Log.Warn("no Deadlock sounds in cache"); return; }
            string s = File.ReadAllText(file);
            int at = 0;
            while (true) {
                int a = s.IndexOf('"', at); if (a < 0) break;
                int b = s.IndexOf('"', a + 1);
                string name = s.Substring(a + 1, b - a - 1);
                int openBrace = s.IndexOf('{', b), closeBrace = s.IndexOf('}', openBrace);
                if (openBrace < 0 || closeBrace < 0) break;
                string body = s.Substring(openBrace, closeBrace - openBrace);
                var ev = new Event { volume = 1f };
                int vk = body.IndexOf("\"volume\"", StringComparison.Ordinal);
                if (vk >= 0) {
                    // The volume value ends at a comma, newline or '}'; if parsing fails, TryParse
                    // leaves volume at 0, which Play later raises to 0.2.
                    int c = body.IndexOf(':', vk), e = body.IndexOfAny(new[] { ',', '\n', '}' }, c + 1);
                    if (e < 0) e = body.Length;
                    float.TryParse(body.Substring(c + 1, e - c - 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out ev.volume);
                }
                int lb = body.IndexOf('['), rb = body.IndexOf(']', lb);
                foreach (string f in body.Substring(lb + 1, rb - lb - 1).Split(',')) {
                    string p = f.Trim().Trim('"');
                    if (p.Length == 0) continue;
                    // Files that are missing, unreadable or not 16-bit come back null and are
                    // skipped.
                    var clip = ReadWav(Path.Combine(root, p));
                    if (clip == null) continue;
                    // A trailing _N in the file name (effectCrit_2) is the clip's take number.
                    string stem = Path.GetFileNameWithoutExtension(p);
                    // "effectCrit_2" gives take 2; with no underscore LastIndexOf returns -1, so
                    // the whole stem is parsed and a name like "hit" keeps take -1.
                    if (int.TryParse(stem.Substring(stem.LastIndexOf('_') + 1), out int take)) clip.Take = take;
                    ev.clips.Add(clip);
                }
                // An event with no readable clips is not registered, so Has is false for it; a
                // repeated name replaces the earlier entry.
                if (ev.clips.Count > 0) events[name] = ev;
                // Scanning resumes after the body, so keys inside it are never read as event
                // names.
                at = closeBrace + 1;
            }
            Log.Info($"Deadlock sounds: {events.Count} events loaded");
        }

        /// <summary>
        /// Skips the 12-byte RIFF header and walks the chunks, taking the format from "fmt " and
        /// stopping at "data"; odd-sized chunks carry one pad byte. Any exception yields null.
        /// </summary>
        static Clip ReadWav(string file) {
            try {
                using (var r = new BinaryReader(File.OpenRead(file))) {
                    r.ReadBytes(12);
                    int channels = 1, srate = Rate, bits = 16;
                    byte[] data = null;
                    while (r.BaseStream.Position < r.BaseStream.Length - 8) {
                        string id = new string(r.ReadChars(4));
                        int size = r.ReadInt32();
                        // Reads channels, sample rate and bit depth, then skips the format tag,
                        // byte rate, block align and any bytes past the 16-byte basic format.
                        if (id == "fmt ") { r.ReadInt16(); channels = r.ReadInt16(); srate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); r.ReadBytes(size - 16 + (size & 1)); }
                        else if (id == "data") { data = r.ReadBytes(size); break; }
                        else r.ReadBytes(size + (size & 1));
                    }
                    if (data == null || bits != 16) return null;
                    int frames = data.Length / 2 / channels;
                    // Output length scales by Rate/srate; a 22050 Hz file of 11025 frames becomes
                    // 22050 frames. The product is taken in long so that it cannot overflow int.
                    int outFrames = (int)((long)frames * Rate / srate);
                    // The channel is clamped, so a mono source serves channel 0 for both sides;
                    // samples scale to the range -1 to 1.
                    float Sample(int o, int ch) { return BitConverter.ToInt16(data, (o * channels + Math.Min(ch, channels - 1)) * 2) / 32768f; }
                    var c = new Clip { L = new float[outFrames] };
                    c.R = channels == 1 ? c.L : new float[outFrames];
                    for (int i = 0; i < outFrames; i++) {
                        // Linear interpolation: at 22050 Hz, output frame 3 maps to source 1.5 and
                        // blends frames 1 and 2 equally; i1 is held at the last frame at the end.
                        double src = i * (double)srate / Rate;
                        int i0 = (int)src; float t = (float)(src - i0);
                        int i1 = Math.Min(i0 + 1, frames - 1);
                        c.L[i] = Sample(i0, 0) * (1 - t) + Sample(i1, 0) * t;
                        // Mono clips skip this because R is the same array as L.
                        if (channels > 1) c.R[i] = Sample(i0, 1) * (1 - t) + Sample(i1, 1) * t;
                    }
                    return c;
                }
            } catch { return null; }
        }

        /// <summary>
        /// "none" and null mean no sound.
        /// </summary>
        public static bool Has(string ev) { return ev != null && ev != "none" && events.ContainsKey(ev); }

        /// <summary>The take numbers an event carries in the cache, in the order of its clips.</summary>
        public static List<int> Takes(string ev) {
            var takes = new List<int>();
            // Unknown events give an empty list; clips whose names carry no number contribute -1.
            if (Has(ev)) foreach (var c in events[ev].clips) takes.Add(c.Take);
            return takes;
        }

        #endregion

        #region Playback

        /// <summary>Plays one of Deadlock's own sounds. Distance attenuation and a light left/right pan
        /// are applied here so a sound arrives from where its effect happened. Returns the voice id
        /// (0 if nothing would be heard); <paramref name="take"/> names the take to pick (-1: any).</summary>
        public static int Play(string ev, Vector3? at = null, bool loop = false, float gain = 1f, int take = -1) {
            if (!running || !Has(ev)) return 0;
            Event e = events[ev];
            // The manifest volume is clamped to 0.2–2 before the caller's gain is applied.
            float vol = Mathf.Clamp(e.volume, 0.2f, 2f) * gain, pan = 0f;
            if (at != null) {
                Camera cam = Camera.main;
                if (cam) {
                    Vector3 d = at.Value - cam.transform.position;
                    float dist = d.magnitude;
                    // Full volume up to 10 units away, fading linearly to silence at 100; at 55
                    // units the factor is 1 − 45/90 = 0.5.
                    vol *= Mathf.Clamp01(1f - Mathf.Max(0f, dist - 10f) / 90f);
                    // The pan is the cosine between the sound's direction and the camera's right,
                    // scaled to ±0.6, so a sound straight to the right pans 0.6.
                    pan = Mathf.Clamp(Vector3.Dot(d.normalized, cam.transform.right), -1f, 1f) * 0.6f;
                }
            }
            // Sounds that would be almost inaudible are not started and return 0.
            if (vol <= 0.01f) return 0;
            lock (gate) {
                // Drops the oldest voice, looping or not, when the list already holds 25, so at
                // most 25 play at once.
                if (voices.Count > 24) voices.RemoveAt(0);
                // If no clip carries the requested take, a random clip is used instead.
                Clip clip = take >= 0 ? e.clips.Find(c => c.Take == take) : null;
                var v = new Voice { clip = clip ?? e.clips[rng.Next(e.clips.Count)], vol = vol, pan = pan, loop = loop, id = nextId++ };
                voices.Add(v);
                Played++;
                return v.id;
            }
        }
        /// <summary>
        /// A voice counts as playing until the mixer removes a finished one-shot, until Stop
        /// removes it, or until the cap in Play drops it.
        /// </summary>
        public static bool IsPlaying(int id) { if (id == 0) return false; lock (gate) return voices.Exists(v => v.id == id); }
        public static void Stop(int id) { if (id == 0) return; lock (gate) voices.RemoveAll(v => v.id == id); }

        /// <summary>
        /// Each header starts with the done bit set, so the first pass fills and queues all four
        /// buffers; after that a buffer is refilled only once the device has marked it done.
        /// </summary>
        static void Run() {
            var fmt = new WaveFormatEx { wFormatTag = 1, nChannels = 2, nSamplesPerSec = Rate, wBitsPerSample = 16,
                                         nBlockAlign = 4, nAvgBytesPerSec = Rate * 4 };
            // If the device fails to open, running goes false so Play returns 0, and nothing has
            // been allocated yet.
            if (waveOutOpen(out device, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) { running = false; Log.Warn("waveOutOpen failed; Deadlock sounds off"); return; }

            int hdrSize = Marshal.SizeOf(typeof(WaveHdr));
            int bytes = BufferFrames * 4;
            IntPtr[] sample = new IntPtr[Buffers], hdrs = new IntPtr[Buffers];
            for (int i = 0; i < Buffers; i++) {
                sample[i] = Marshal.AllocHGlobal(bytes);
                hdrs[i] = Marshal.AllocHGlobal(hdrSize);
                Marshal.StructureToPtr(new WaveHdr { lpData = sample[i], dwBufferLength = bytes, dwFlags = 1 /* WHDR_DONE: owned by us */ }, hdrs[i], false);
            }
            // The offset lets the loop read and write the header's dwFlags in place, where the
            // device sets the done bit.
            int flagsOffset = (int)Marshal.OffsetOf(typeof(WaveHdr), "dwFlags");
            var full = new bool[Buffers];
            float[] mixL = new float[BufferFrames], mixR = new float[BufferFrames];
            short[] outS = new short[BufferFrames * 2];
            try {
                while (running) {
                    bool any = false;
                    for (int i = 0; i < Buffers; i++) {
                        int flags = Marshal.ReadInt32(hdrs[i], flagsOffset);
                        if ((flags & 1) == 0) continue;          // still sounding
                        any = true;
                        // A buffer that was written is unprepared before it is reused; full
                        // records which headers are currently prepared.
                        if (full[i]) { waveOutUnprepareHeader(device, hdrs[i], hdrSize); full[i] = false; }
                        // mix
                        Array.Clear(mixL, 0, mixL.Length); Array.Clear(mixR, 0, mixR.Length);
                        float master = masterVolume;
                        lock (gate) {
                            // Walks backward so that RemoveAt does not skip the next voice.
                            for (int v = voices.Count - 1; v >= 0; v--) {
                                Voice s = voices[v];
                                // Pan only cuts the far side: at pan 0.6 the left gain is ×0.4 and
                                // the right ×1, and a negative pan cuts the right the same way.
                                float gl = s.vol * master * (1 - Math.Max(0f, s.pan));
                                float gr = s.vol * master * (1 + Math.Min(0f, s.pan));
                                Clip c = s.clip;
                                int L = c.L.Length;
                                for (int f = 0; f < BufferFrames; f++) {
                                    // A one-shot stops adding samples at its end, leaving the rest
                                    // of the buffer silent for it; a looping voice wraps to frame
                                    // 0.
                                    if (s.pos >= L) {
                                        if (!s.loop) break;
                                        s.pos = 0;
                                    }
                                    mixL[f] += c.L[s.pos] * gl;
                                    mixR[f] += c.R[s.pos] * gr;
                                    s.pos++;
                                }
                                // Finished one-shots leave the list under the same lock, so
                                // IsPlaying reports them gone from the next buffer on.
                                if (!s.loop && s.pos >= L) voices.RemoveAt(v);
                            }
                        }
                        for (int f = 0; f < BufferFrames; f++) {
                            // The summed mix is clamped to ±1 before conversion, so several loud
                            // voices hard-clip rather than wrap around.
                            outS[f * 2] = (short)(Math.Max(-1f, Math.Min(1f, mixL[f])) * 32767f);
                            outS[f * 2 + 1] = (short)(Math.Max(-1f, Math.Min(1f, mixR[f])) * 32767f);
                        }
                        Marshal.Copy(outS, 0, sample[i], outS.Length);
                        // Clearing the flags makes the done bit read 0 until the device has
                        // finished this buffer.
                        Marshal.WriteInt32(hdrs[i], flagsOffset, 0);
                        waveOutPrepareHeader(device, hdrs[i], hdrSize);
                        full[i] = true;
                        waveOutWrite(device, hdrs[i], hdrSize);
                    }
                    // When no buffer is free, the thread sleeps 4 ms, well inside one 20 ms
                    // buffer.
                    if (!any) Thread.Sleep(4);
                }
            } finally {
                // Reset hands back every queued buffer, so the headers can be unprepared before
                // the device closes and the memory is freed.
                waveOutReset(device);
                for (int i = 0; i < Buffers; i++) if (full[i]) waveOutUnprepareHeader(device, hdrs[i], hdrSize);
                waveOutClose(device);
                device = IntPtr.Zero;
                for (int i = 0; i < Buffers; i++) { Marshal.FreeHGlobal(hdrs[i]); Marshal.FreeHGlobal(sample[i]); }
            }
        }

        #endregion
    }
}
