/*
 * Plays game sound on a pad's speaker by opening it as an ordinary winmm wave output at 48 kHz,
 * 16-bit stereo. Ensure finds and opens the device, queues four silent blocks and starts a
 * background pump thread. The pump waits for winmm to mark the next block done, has Fill mix the
 * active voices into it and writes it back, cycling through the blocks in order. StartLoop, Shot
 * and StopLoop add or retire voices from the caller's thread, and the voice list is guarded by
 * gate because Fill reads it on the pump thread. StopAll stops the pump before it resets the
 * device and frees the native memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace ControllerSupport
{
    // game audio on the pad's own speaker, through winmm: the pad's output is opened like any other
    // output device, nothing exclusive. a pump thread mixes the voices and writes 16ms blocks.
    // sounds can be held back by Delay seconds so they line up with the game's own output.
    internal static class PadSpeaker
    {
        /// <summary>
        /// values are interleaved left/right frames; a clip that failed to convert is stored as
        /// null, so it is not converted again.
        /// </summary>
        static Dictionary<AudioClip, float[]> cache = new Dictionary<AudioClip, float[]>();  // 48 kHz stereo
        /// <summary>
        /// laid out to match the winmm device caps struct; only Name is read, by FindDevice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct Caps
        {
            public UInt16 Mid, Pid; public UInt32 Ver;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public UInt32 Formats; public UInt16 Channels; public UInt16 Reserved; public UInt32 Support;
        }
        /// <summary>
        /// laid out to match the winmm wave header; Pump reads Flags and the Data pointer straight
        /// from native memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct Hdr
        {
            public IntPtr Data; public UInt32 Len; public UInt32 Rec; public IntPtr User;
            public UInt32 Flags; public UInt32 Loops; public IntPtr Next; public IntPtr Res;
        }
        [StructLayout(LayoutKind.Sequential)] struct Wfx
        {
            public UInt16 Tag, Ch; public UInt32 Rate, Bytes; public UInt16 Align, Bits, Size;
        }
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] static extern int waveOutGetDevCapsW(IntPtr id, ref Caps c, int size);
        [DllImport("winmm.dll")] static extern int waveOutGetNumDevs();
        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, IntPtr id, ref Wfx f, IntPtr cb, IntPtr inst, UInt32 flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);
        /// <summary>
        /// 768 frames / 48000 Hz = 16 ms per block, and 4 blocks = 64 ms between Fill mixing a
        /// block and it being heard.
        /// </summary>
        const int Rate = 48000, Block = 768, Blocks = 4;  // 16ms of audio per block, 64ms of queue

        /// <summary>
        /// Delay is clamped to 0..3 s and turned into frames, e.g. 0.1 s gives 4800 frames and
        /// anything above 3 s gives 144000.
        /// </summary>
        static int DelayFrames { get { return (int)(Mathf.Clamp(Delay, 0f, 3f) * Rate); } }
        public static float Delay = 0f;
        /// <summary>
        /// S is interleaved stereo, Pos is a frame index into it, Wait counts silent frames before
        /// the voice starts, and EndIn counts frames left before a stopped loop is dropped, with -1
        /// meaning it is not ending.
        /// </summary>
        class Voice { public float[] S; public int Pos; public float Vol; public bool Loop; public int Wait; public int EndIn = -1; }
        static List<Voice> voices = new List<Voice>();
        static object gate = new object();
        /// <summary>
        /// the one looped voice that StopLoop and LoopVolume act on.
        /// </summary>
        static Voice loop = null;
        static IntPtr dev = IntPtr.Zero, data = IntPtr.Zero;
        static System.Threading.Thread thread;
        static volatile bool running;
        /// <summary>
        /// after a failed open, Ensure does nothing until 3 s of unscaled time have passed.
        /// </summary>
        static float retryAt;
        static IntPtr[] hdrs;
        static int HdrSize { get { return Marshal.SizeOf(typeof(Hdr)); } }
        /// <summary>
        /// returns the first device whose name holds the first string, else the first holding the
        /// second, else -1; devices whose caps query fails are skipped, and an exception returns
        /// whatever fallback was found so far.
        /// </summary>
        static int FindDevice()
        {
            int fallback = -1;
            try
            {
                int n = waveOutGetNumDevs();
                for (int i = 0; i < n; i++)
                {
                    var c = new Caps();
                    if (waveOutGetDevCapsW((IntPtr)i, ref c, Marshal.SizeOf(typeof(Caps))) != 0 || c.Name == null) continue;
                    if (c.Name.IndexOf("DualSense", StringComparison.OrdinalIgnoreCase) >= 0) return i;
                    if (fallback < 0 && c.Name.IndexOf("Wireless Controller", StringComparison.OrdinalIgnoreCase) >= 0) fallback = i;
                }
            }
            catch (Exception) { }
            return fallback;
        }
        /// <summary>
        /// resamples by linear interpolation to 48 kHz stereo; e.g. a 44100 Hz clip of 44100 frames
        /// gives 48000 frames with step 0.91875, so output frame 1 blends source frames 0 and 1 by
        /// 0.91875. Mono is copied to both sides, and clips with more than two channels keep only
        /// the first two.
        /// </summary>
        static float[] Get(AudioClip clip)
        {
            float[] v = null;
            if (cache.TryGetValue(clip, out v)) return v;
            v = null;
            try
            {
                if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                // A clip still loading in the background is not cached, so a later call converts it.
                if (clip.loadState == AudioDataLoadState.Loading) return null;
                int ch = clip.channels, n = clip.samples, hz = clip.frequency;
                if (clip.loadState == AudioDataLoadState.Loaded && ch >= 1 && n > 0 && hz > 0)
                {
                    var raw = new float[n * ch];
                    if (clip.GetData(raw, 0))
                    {
                        // computed in long so large clips do not overflow n * 48000.
                        int n2 = (int)((long)n * Rate / hz);
                        v = new float[n2 * 2];
                        double step = (double)hz / Rate;
                        for (int i = 0; i < n2; i++)
                        {
                            double p = i * step;
                            // x1 is held to the last frame so the final interpolation never reads
                            // past the end.
                            int x0 = (int)p, x1 = Math.Min(x0 + 1, n - 1);
                            float f = (float)(p - x0);
                            int rCh = ch > 1 ? 1 : 0;
                            v[i * 2  ] = raw[x0 * ch     ] + (raw[x1 * ch     ] - raw[x0 * ch     ]) * f;
                            v[i * 2+1] = raw[x0 * ch + rCh] + (raw[x1 * ch + rCh] - raw[x0 * ch + rCh]) * f;
                        }
                    }
                }
            }
            catch (Exception) { v = null; }
            cache[clip] = v;
            return v;
        }
        /// <summary>
        /// meant to be called repeatedly; it returns at once while running or inside the retry
        /// window.
        /// </summary>
        public static void Ensure()
        {
            if (running || Time.unscaledTime < retryAt) return;
            int id = FindDevice();
            if (id < 0) { retryAt = Time.unscaledTime + 3f; return; }
            var wx = new Wfx { Tag = 1, Ch = 2, Rate = Rate, Bits = 16, Align = 4, Bytes = Rate * 4 };
            IntPtr h;
            // no callback is given, so finished blocks are found by polling header flags in Pump.
            if (waveOutOpen(out h, (IntPtr)id, ref wx, IntPtr.Zero, IntPtr.Zero, 0) != 0) { retryAt = Time.unscaledTime + 3f; return; }
            dev = h;
            int blockBytes = Block * 2 * 2;
            data = Marshal.AllocHGlobal(blockBytes * Blocks);
            // the blocks start zeroed, so the first 64 ms queued are silence.
            Marshal.Copy(new byte[blockBytes * Blocks], 0, data, blockBytes * Blocks);
            hdrs = new IntPtr[Blocks];
            for (int i = 0; i < Blocks; i++)
            {
                var hd = new Hdr { Data = new IntPtr((long)data + (long)i * blockBytes), Len = (uint)blockBytes };
                hdrs[i] = Marshal.AllocHGlobal(HdrSize);
                Marshal.StructureToPtr(hd, hdrs[i], false);
                waveOutPrepareHeader(dev, hdrs[i], HdrSize);
                // writing all four blocks now primes the queue, so each comes back done in turn
                // for Pump to refill.
                waveOutWrite(dev, hdrs[i], HdrSize);
            }
            running = true;
            thread = new System.Threading.Thread(Pump); thread.IsBackground = true; thread.Start();
        }
        /// <summary>
        /// only the header at index next is checked, so blocks are refilled strictly in the order
        /// they were queued; any exception ends the loop.
        /// </summary>
        static void Pump()
        {
            var mix = new float[Block * 2];
            var outs = new short[Block * 2];
            int doneOfs = (int)Marshal.OffsetOf(typeof(Hdr), "Flags");
            int next = 0;
            try
            {
                while (running)
                {
                    uint flags = (uint)Marshal.ReadInt32(hdrs[next], doneOfs);
                    // bit 1 is the winmm done flag; until the device returns this block the thread
                    // polls every 2 ms.
                    if ((flags & 1) == 0) { System.Threading.Thread.Sleep(2); continue; }
                    Fill(mix);
                    // clamping before scaling makes voices that sum past full scale clip instead
                    // of wrapping around.
                    for (int i = 0; i < outs.Length; i++) outs[i] = (short)(Mathf.Clamp(mix[i], -1f, 1f) * 32767f);
                    Marshal.Copy(outs, 0, Marshal.ReadIntPtr(hdrs[next], 0), outs.Length);
                    waveOutWrite(dev, hdrs[next], HdrSize);
                    next = (next + 1) % Blocks;
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// walks the voices backwards so RemoveAt leaves unvisited indices valid.
        /// </summary>
        static void Fill(float[] mix)
        {
            Array.Clear(mix, 0, mix.Length);
            lock (gate)
            {
                for (int v = voices.Count - 1; v >= 0; v--)
                {
                    var vc = voices[v];
                    int n = vc.S.Length / 2; bool done = false;
                    for (int i = 0; i < Block; i++)
                    {
                        // EndIn counts down before Wait, so frames still waiting also use up a
                        // stopping loop's remaining time.
                        if (vc.EndIn >= 0)          // letting the loop tail run out
                        { if (vc.EndIn == 0) { done = true; break; } vc.EndIn--; }
                        // a waiting voice adds silence in its slot; a Delay of 0.1 s holds a new
                        // voice back 4800 frames, about 6.25 blocks.
                        if (vc.Wait > 0) { vc.Wait--; continue; }
                        if (vc.Pos >= n) { if (!vc.Loop) { done = true; break; } vc.Pos = 0; }
                        mix[i * 2]     += vc.S[vc.Pos * 2]     * vc.Vol;
                        mix[i * 2 + 1] += vc.S[vc.Pos * 2 + 1] * vc.Vol;
                        vc.Pos++;
                    }
                    // a finished one-shot is removed even if it ran out on the block's last frame.
                    if (done || (!vc.Loop && vc.Pos >= n)) voices.RemoveAt(v);
                }
            }
        }
        /// <summary>
        /// offset is in the clip's own samples and is rescaled to 48 kHz then wrapped to the clip
        /// length, e.g. 22050 at 44100 Hz starts at frame 24000.
        /// </summary>
        public static void StartLoop(AudioClip clip, int offset, float vol)
        {
            // any current loop is stopped first and may keep sounding its tail for the delay.
            StopLoop();
            if (!running || clip == null) return;
            var s = Get(clip);
            if (s == null || s.Length < 2) return;
            var vc = new Voice { S = s, Vol = vol, Loop = true, Wait = DelayFrames,
                Pos = clip.frequency > 0 ? (int)((long)offset * Rate / clip.frequency) % (s.Length / 2) : 0 };
            lock (gate) { voices.Add(vc); }
            loop = vc;
        }
        public static void LoopVolume(float vol) { if (loop != null) loop.Vol = vol; }
        // the stopped loop keeps playing for the delay, so what is already queued behind it is still heard
        public static void StopLoop()
        {
            if (loop == null) return;
            // if the delay is zero or the loop has not yet begun sounding, it is dropped at once;
            // otherwise it plays for exactly the delay.
            int fade = DelayFrames;
            lock (gate)
            {
                if (fade <= 0 || loop.Wait >= fade) voices.Remove(loop);
                else loop.EndIn = fade;
            }
            loop = null;
        }
        public static bool Open { get { return running; } }
        public static bool LoopPlaying { get { return loop != null; } }
        /// <summary>
        /// a volume of 0.01 or less is ignored.
        /// </summary>
        public static void Shot(AudioClip clip, float vol)
        {
            if (!running || clip == null || vol <= 0.01f) return;
            var s = Get(clip);
            if (s == null || s.Length < 2) return;
            var vc = new Voice { S = s, Vol = vol, Wait = DelayFrames };
            // at most 12 voices, loop included; shots beyond that are dropped.
            lock (gate) { if (voices.Count < 12) voices.Add(vc); }
        }
        public static void StopAll()
        {
            lock (gate) { voices.Clear(); }
            loop = null;
            // nothing was opened, so only the voices needed clearing.
            if (!running && dev == IntPtr.Zero) return;
            running = false;
            // waiting up to 300 ms for the pump keeps it from writing while the headers are
            // released below.
            try { if (thread != null) thread.Join(300); } catch (Exception) { }
            thread = null;
            try
            {
                // reset returns all queued blocks so their headers can be unprepared and freed.
                waveOutReset(dev);
                for (int i = 0; i < hdrs.Length; i++) { waveOutUnprepareHeader(dev, hdrs[i], HdrSize); Marshal.FreeHGlobal(hdrs[i]); }
                waveOutClose(dev);
            }
            catch (Exception) { }
            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
            data = IntPtr.Zero; dev = IntPtr.Zero;
        }
    }
}
