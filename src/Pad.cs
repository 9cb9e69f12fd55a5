/*
 * Reads HID pads of two models into a shared PadState and turns a Feedback description into each
 * model's output report. HidPad.Open picks the first matching device, and Init opens separate read
 * and write handles and starts a background thread whose ReadLoop keeps only the newest report in
 * a buffer shared under a lock. Poll copies that report out and hands it to the subclass Parse on
 * the caller's thread. Apply throttles output by comparing Feedback signatures before the subclass
 * Send builds the report, with a CRC on Bluetooth. Win synthesizes keyboard, mouse button and
 * wheel events through user32, and PadSafeInput mutes UI input while Runner.PadActive is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using UnityEngine;

namespace ControllerSupport
{
    // A way of talking to a controller.
    public interface IPad
    {
        string Name { get; }
        PadKind Kind { get; }
        bool Poll(PadState s);
        void Apply(Feedback f);
        void Close();
    }

    public enum PadKind { None, DualSense, DualShock4, RazerNagaV2, SwitchPro, Xbox }

    // The 20 button slots of PadState.Down, in the order Buttons and Hat fill them; Plugin.Map is indexed by them.
    public enum Btn { A, B, X, Y, LB, RB, LT, RT, Back, Start, L3, R3, DUp, DDown, DLeft, DRight, Touch, Touch2, PS, Mute }

    // Adaptive trigger profiles, one per trigger, eleven bytes each.
    public class Feedback
    {
        /// <summary>
        /// Byte 0 of each profile is the mode byte Safe tests; the constructor and Clear set it to
        /// 0x05 and the other bytes stay zero.
        /// </summary>
        public byte[] RightTrig = new byte[11]; // R2 / ZR
        public byte[] LeftTrig = new byte[11];  // L2 / ZL
        /// <summary>
        /// Optional; when set, Signature copies its first five bytes, so it must hold at least
        /// five.
        /// </summary>
        public byte[] LightRaw;
        public float Low, High;                  // rumble motors, 0..1
        public byte R, G, B;                     // lightbar
        public bool Speaker;
        public byte Leds;                        // DS4 LED bar, or DualSense player dots
        /// <summary>
        /// Signature's result is kept here until Clear resets it; until then Signature returns the
        /// array it built first.
        /// </summary>
        private bool cache;
        private byte[] cacheSig;

        internal Feedback()
        {
            RightTrig[0] = 0x05; // off
            LeftTrig[0] = 0x05;
        }

        /// <summary>
        /// True for exactly nine mode bytes, 0x05 among them; every other int, including negatives
        /// and values above 0xFF, is false.
        /// </summary>
        public static bool Safe(int mode)
        {
            switch (mode)
            {
                case 0x00: case 0x01: case 0x05:
                case 0x22: case 0x25: case 0x26: case 0x27: case 0x2a: case 0x2b:
                    return true;
                default:
                    return false;
            }
        }

        public void Clear()
        {
            // Bytes 1 to 10 are zeroed and byte 0 is set to 0x05 again; dropping the cache makes
            // the next Signature call rebuild.
            for (int i = 1; i < 11; i++) { RightTrig[i] = 0; LeftTrig[i] = 0; }
            RightTrig[0] = 0x05; LeftTrig[0] = 0x05;
            LightRaw = null; Low = High = 0; R = G = B = 0; Speaker = false; Leds = 0;
            cache = false; cacheSig = null;
        }

        /// <summary>
        /// Packs the feedback into 34 bytes so HidPad.Apply can spot changes with a byte compare:
        /// 0-10 right profile, 11-21 left, 22 High, 23 Low, 24-26 colour, 27 Speaker, 28 Leds,
        /// 29-33 LightRaw. Motor values are clamped, then truncated, so High 0.5 becomes 127.
        /// </summary>
        public byte[] Signature()
        {
            if (cache) return cacheSig;
            var b = new byte[34];
            Array.Copy(RightTrig, b, 11);
            Array.Copy(LeftTrig, 0, b, 11, 11);
            b[22] = (byte)(Mathf.Clamp01(High) * 255);
            b[23] = (byte)(Mathf.Clamp01(Low) * 255);
            b[24] = R; b[25] = G; b[26] = B;
            b[27] = Speaker ? (byte)1 : (byte)0;
            b[28] = Leds;
            if (LightRaw != null) Array.Copy(LightRaw, 0, b, 29, 5);
            cacheSig = b; cache = true;
            return b;
        }
    }

    public class PadState
    {
        /// <summary>
        /// Sticks run -1..1 and triggers 0..1 as the parsers fill them.
        /// </summary>
        public float LX, LY, RX, RY, LT, RT;
        // Button states; anything the pad does not set stays false.
        public bool[] Down = new bool[20];
        public bool HasTouch;
        public bool T0, T1;        // contacts
        public int T0X, T0Y, T1X, T1Y, TouchW, TouchH;
        /// <summary>
        /// Percent from the full reports; -1 after Clear means unknown.
        /// </summary>
        public int Battery;
        public string Diagnostic;
        public int TrigRMode = -1, TrigRP0, TrigRP1;
        public int TrigLMode = -1;
        public bool PlayerDotsExt;

        /// <summary>
        /// Back to "nothing known": battery -1 and trigger modes -1, everything else zero.
        /// </summary>
        public void Clear()
        {
            LX = LY = RX = RY = LT = RT = 0;
            Array.Clear(Down, 0, Down.Length);
            HasTouch = T0 = T1 = false;
            T0X = T0Y = T1X = T1Y = TouchW = TouchH = 0;
            Battery = -1; Diagnostic = null;
            TrigRMode = TrigLMode = -1; TrigRP0 = TrigRP1 = 0;
            PlayerDotsExt = false;
        }
    }

    // Opens the first supported Sony pad among the HID devices and reads it on a background thread.
    internal abstract class HidPad : IPad
    {
        public abstract string Name { get; }
        public abstract PadKind Kind { get; }

        /// <summary>
        /// ReadLoop reads on rh while Feature and Write use wh.
        /// </summary>
        protected SafeFileHandle rh, wh;
        /// <summary>
        /// Set in Init when the input report is longer than 64 bytes; the subclasses treat that as
        /// a Bluetooth link.
        /// </summary>
        protected bool bt;
        protected int inLen, outLen, featLen;
        private Thread thread;
        /// <summary>
        /// Cleared by a failed read or write, a stale Poll or Close; once false the pad stays dead.
        /// </summary>
        protected volatile bool alive = true;
        /// <summary>
        /// latest is written by the reader thread under gate; work is Poll's own copy, so Parse
        /// never sees a half-written report.
        /// </summary>
        private byte[] latest, work;
        private int latestLen;
        private readonly object gate = new object();
        private byte[] lastSig;
        /// <summary>
        /// Starts ten seconds in the past so the first Apply passes both rate limits.
        /// </summary>
        private float lastSend = -10;
        private volatile int lastTick;

        protected abstract void Parse(PadState s, byte[] d, int n);
        protected abstract void Send(Feedback f, bool release);
        protected abstract void Prepare();

        /// <summary>
        /// Returns the first device that identifies, has vendor id 0x054C and a known product id,
        /// and initializes; an exception from one device only skips it, and null means no pad was
        /// found.
        /// </summary>
        public static IPad Open()
        {
            List<string> paths;
            try { paths = Hid.Paths(); } catch (Exception) { return null; }
            foreach (var p in paths)
            {
                ushort vid, pid;
                try { if (!Hid.Identify(p, out vid, out pid)) continue; } catch (Exception) { continue; }
                if (vid != 0x054C) continue;
                HidPad h = null;
                // 0x0DF2 builds a DualSensePad with edge set, which changes only Name.
                if (pid == 0x0CE6 || pid == 0x0DF2) h = new DualSensePad(pid == 0x0DF2);
                else if (pid == 0x05C4 || pid == 0x09CC || pid == 0x0BA0) h = new Ds4Pad();
                if (h == null) continue;
                try { if (h.Init(p)) return h; } catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Opens the path twice with GENERIC_READ|GENERIC_WRITE, shared read/write, OPEN_EXISTING;
        /// an input length of zero counts as failure, and both handles are then disposed.
        /// </summary>
        private bool Init(string path)
        {
            rh = Hid.CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (rh.IsInvalid) return false;
            wh = Hid.CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            Hid.Caps c;
            if (wh.IsInvalid || !Hid.GetCaps(rh, out c) || c.InputReportByteLength == 0)
            {
                rh.Dispose(); wh.Dispose(); return false;
            }
            inLen = c.InputReportByteLength; outLen = c.OutputReportByteLength;
            featLen = c.FeatureReportByteLength;
            // A 78-byte input report gives bt true, a 64-byte one false.
            bt = inLen > 64;
            // Runs after the lengths are known and before the thread starts, so subclasses can
            // raise outLen.
            Prepare();
            // At least 80 bytes, so the fixed offsets the parsers read, up to d[54] in
            // DualSensePad.Full, stay in range even if the device reports a shorter input length.
            latest = new byte[Math.Max(inLen, 80)];
            work = new byte[latest.Length];
            // Started last, so the thread sees the lengths and buffers set above.
            thread = new Thread(ReadLoop) { IsBackground = true, Name = "Controller Support reader" };
            thread.Start();
            return true;
        }

        /// <summary>
        /// Asks for feature report id on wh into a featLen-byte buffer; the reply, the return value
        /// and any exception are discarded.
        /// </summary>
        protected void Feature(byte id)
        {
            if (featLen <= 0) return;
            try
            {
                var b = new byte[featLen];
                b[0] = id;
                Hid.HidD_GetFeature(wh, b, b.Length);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Blocking reads of up to inLen bytes; each success overwrites the previous report, so
        /// older reports are dropped.
        /// </summary>
        private void ReadLoop()
        {
            var tmp = new byte[Math.Max(inLen, 80)];
            while (alive)
            {
                int n; bool ok;
                try { ok = Hid.ReadFile(rh, tmp, inLen, out n, IntPtr.Zero); }
                catch (Exception) { ok = false; n = 0; }
                // A failed or empty read ends the thread; Close relies on this, since CancelIoEx
                // makes the pending ReadFile fail.
                if (!ok || n <= 0) { alive = false; return; }
                lastTick = Environment.TickCount;
                lock (gate)
                {
                    int m = Math.Min(n, latest.Length);
                    Buffer.BlockCopy(tmp, 0, latest, 0, m);
                    latestLen = m;
                }
            }
        }

        /// <summary>
        /// Before the first report arrives it returns true and leaves s untouched; Parse writes
        /// only the fields its report carries, so s keeps older values for the rest.
        /// </summary>
        public bool Poll(PadState s)
        {
            if (!alive) return false;
            int n;
            lock (gate)
            {
                n = latestLen;
                // The whole buffer is copied, not n bytes, so Parse's fixed offsets always land in
                // a full-sized array.
                Buffer.BlockCopy(latest, 0, work, 0, latest.Length);
            }
            // Once any report has arrived, more than 1500 ms without a new one marks the pad dead.
            if (n > 0 && Environment.TickCount - lastTick > 1500) { alive = false; return false; }
            if (n > 0) Parse(s, work, n);
            return true;
        }

        /// <summary>
        /// Reads Time.unscaledTime, so it belongs on Unity's main thread. A change dropped by the
        /// 1/60 s limit is not lost: lastSig keeps the old signature, so the next call after the
        /// window sends it, e.g. a colour change 10 ms after a send goes out at 16.7 ms.
        /// </summary>
        public void Apply(Feedback f)
        {
            if (!alive) return;
            var sig = f.Signature();
            float now = Time.unscaledTime;
            bool same = lastSig != null && Same(sig, lastSig);
            if (same && now - lastSend < 2f) return; // once every couple of seconds when holding still
            if (!same && now - lastSend < 1f / 60) return; // rate limit a moving/blinking lamp / gauge
            lastSig = sig; lastSend = now;
            Send(f, false);
        }

        /// <summary>
        /// Compares over a's length; both arrays come from Signature and are 34 bytes.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        protected void Write(byte[] b)
        {
            try
            {
                int w;
                // Any write failure marks the pad dead, and Poll then reports it gone.
                if (!Hid.WriteFile(wh, b, b.Length, out w, IntPtr.Zero)) alive = false;
            }
            catch (Exception) { alive = false; }
        }

        /// <summary>
        /// Centres on 128: 255 gives 1, 128 gives 0, 0 gives -128/127, clamped to -1.
        /// </summary>
        protected static float Axis(byte v) { return Mathf.Clamp((v - 128) / 127f, -1, 1); }

        // D-pad hat: 0 up, then clockwise in eighths; anything above 7 is released.
        protected static void Hat(PadState s, int hat)
        {
            // Diagonals set two directions: hat 1 sets DUp and DRight.
            s.Down[(int)Btn.DUp] = hat == 0 || hat == 1 || hat == 7;
            s.Down[(int)Btn.DRight] = hat == 1 || hat == 2 || hat == 3;
            s.Down[(int)Btn.DDown] = hat == 3 || hat == 4 || hat == 5;
            s.Down[(int)Btn.DLeft] = hat == 5 || hat == 6 || hat == 7;
        }

        /// <summary>
        /// LT, RT and Touch2 are never set here.
        /// </summary>
        protected static void Buttons(PadState s, byte b0, byte b1, byte b2)
        {
            // The low nibble of b0 is the hat and its high bits are X, A, B, Y; in b1 bits 2 and 3
            // are skipped. For example b0 0x28 gives hat 8, no direction, plus A.
            Hat(s, b0 & 15);
            s.Down[(int)Btn.X] = (b0 & 16) != 0;
            s.Down[(int)Btn.A] = (b0 & 32) != 0;
            s.Down[(int)Btn.B] = (b0 & 64) != 0;
            s.Down[(int)Btn.Y] = (b0 & 128) != 0;
            s.Down[(int)Btn.LB] = (b1 & 1) != 0;
            s.Down[(int)Btn.RB] = (b1 & 2) != 0;
            s.Down[(int)Btn.Back] = (b1 & 16) != 0;
            s.Down[(int)Btn.Start] = (b1 & 32) != 0;
            s.Down[(int)Btn.L3] = (b1 & 64) != 0;
            s.Down[(int)Btn.R3] = (b1 & 128) != 0;
            s.Down[(int)Btn.PS] = (b2 & 1) != 0;
            s.Down[(int)Btn.Touch] = (b2 & 2) != 0;
            s.Down[(int)Btn.Mute] = (b2 & 4) != 0;
        }

        // Reads the two touchpad contacts.
        protected static void Touch(PadState s, byte[] d, int p, int h)
        {
            // Each contact takes four bytes: bit 7 of the first set means no contact, X is 12 bits
            // from the next byte plus the low nibble of the third, Y is the third's high nibble
            // plus the fourth. Bytes 05 10 32 04 give X 528, Y 67.
            s.HasTouch = true; s.TouchH = h;
            s.T0 = (d[p] & 128) == 0;
            s.T0X = d[p + 1] | ((d[p + 2] & 15) << 8);
            s.T0Y = (d[p + 2] >> 4) | (d[p + 3] << 4);
            p += 4;
            s.T1 = (d[p] & 128) == 0;
            s.T1X = d[p + 1] | ((d[p + 2] & 15) << 8);
            s.T1Y = (d[p + 2] >> 4) | (d[p + 3] << 4);
        }

        public void Close()
        {
            // Sends a cleared Feedback with release true, bypassing Apply's rate limit, before
            // cancelling rh's pending read so ReadLoop exits ahead of disposal.
            if (alive) { var z = new Feedback(); z.Clear(); try { Send(z, true); } catch (Exception) { } }
            alive = false;
            try { Hid.CancelIoEx(rh, IntPtr.Zero); } catch (Exception) { }
            try { rh.Dispose(); } catch (Exception) { }
            try { wh.Dispose(); } catch (Exception) { }
        }
    }

    // https://www.psdevwiki.com/ps5/DualSense_Hardware_Information
    internal class DualSensePad : HidPad
    {
        /// <summary>
        /// seq is a 4-bit counter in the high nibble of Bluetooth byte 1: 15 gives 0xF0, then wraps
        /// to 0.
        /// </summary>
        readonly bool edge; int seq;
        /// <summary>
        /// Remembers an enabled speaker, so the disabling bits go out once when Speaker turns
        /// false.
        /// </summary>
        bool speakerOn;
        /// <summary>
        /// The first non-release report writes 2 into payload offsets 38 and 41, once per pad.
        /// </summary>
        bool reset = true;

        public DualSensePad(bool isEdge) { edge = isEdge; }

        public override string Name { get { return (edge ? "DualSense Edge" : "DualSense") + (bt ? " (Bluetooth)" : " (USB)"); } }
        public override PadKind Kind { get { return PadKind.DualSense; } }

        protected override void Prepare()
        {
            // The highest index Send writes is valid + 46: 47 on USB inside 48 bytes, 49 on
            // Bluetooth, below the CRC at 74-77.
            outLen = bt ? Math.Max(outLen, 78) : Math.Max(outLen, 48);
            Feature(5);
        }

        protected override void Parse(PadState s, byte[] d, int n)
        {
            // 0x31 is the full Bluetooth layout at offset 2 and a USB 0x01 of 64 or more bytes the
            // full layout at offset 1; any other 0x01 of at least 10 bytes updates only sticks,
            // buttons and triggers, and other reports change nothing.
            if (d[0] == 0x31 && n >= 64) Full(s, d, 2);
            else if (d[0] == 0x01 && !bt && n >= 64) Full(s, d, 1);
            else if (d[0] == 0x01 && n >= 10)
            {
                s.LX = Axis(d[1]); s.LY = -Axis(d[2]); s.RX = Axis(d[3]); s.RY = -Axis(d[4]);
                Buttons(s, d[5], d[6], d[7]);
                s.LT = d[8] / 255f; s.RT = d[9] / 255f;
            }
        }

        private static void Full(PadState s, byte[] d, int o)
        {
            s.LX = Axis(d[o]); s.LY = -Axis(d[o + 1]); s.RX = Axis(d[o + 2]); s.RY = -Axis(d[o + 3]);
            s.LT = d[o + 4] / 255f; s.RT = d[o + 5] / 255f;
            Buttons(s, d[o + 7], d[o + 8], d[o + 9]);
            Touch(s, d, o + 32, 1080);
            // Low nibble times 10 plus 5, capped at 100: nibble 3 gives 35, nibble 10 gives 100.
            s.Battery = Mathf.Min(100, (d[o + 52] & 15) * 10 + 5);
        }

        protected override void Send(Feedback f, bool release)
        {
            // A release report carries no rumble, the cleared profiles, a black lightbar and no
            // speaker, and leaves reset untouched.
            var r = new byte[outLen];
            int valid;
            if (bt)
            {
                r[0] = 0x31; r[1] = (byte)(seq << 4); seq = (seq + 1) & 15; r[2] = 0x10;
                valid = 3;
            }
            else { r[0] = 0x02; valid = 1; }
            // Payload byte 1 is 0x15 in normal reports and 8 in the release report.
            r[valid] = 0x0F; r[valid + 1] = release ? (byte)8 : (byte)0x15;
            r[valid + 2] = (byte)(Mathf.Clamp01(f.High) * 255);
            r[valid + 3] = (byte)(Mathf.Clamp01(f.Low) * 255);
            if (f.Speaker && !release)
            {
                r[valid] |= 0xA0; // audio control + speaker volume
                r[valid + 5] = 0x64 /*Volume*/; r[valid + 7] = 48;
                speakerOn = true;
            }
            else if (speakerOn)
            {
                // Turn it off once, then leave it alone.
                r[valid] |= 0x80; // disable
                r[valid + 7] = 0;
                speakerOn = false;
            }
            // The trigger profiles land at payload offsets 10 and 21, eleven bytes each.
            Buffer.BlockCopy(f.RightTrig, 0, r, valid + 10, 11);
            Buffer.BlockCopy(f.LeftTrig, 0, r, valid + 10 + 11, 11);
            if (reset && !release)
            {
                r[valid + 38] = 2; r[valid + 41] = 2;
                reset = false;
            }
            r[valid + 43] = f.Leds;
            r[valid + 44] = f.R; r[valid + 45] = f.G; r[valid + 46] = f.B;
            if (bt) Hid.PutCrc(r);
            Write(r);
        }
    }

    internal class Ds4Pad : HidPad
    {
        public override string Name { get { return "DualShock 4" + (bt ? " (Bluetooth)" : " (USB)"); } }
        public override PadKind Kind { get { return PadKind.DualShock4; } }

        protected override void Prepare()
        {
            // At least 78 bytes on Bluetooth and 32 on USB; feature report 2 is requested, plus 5
            // on Bluetooth.
            outLen = bt ? Math.Max(outLen, 78) : Math.Max(outLen, 32);
            Feature(2);
            if (bt) Feature(5);
        }

        protected override void Parse(PadState s, byte[] d, int n)
        {
            int o;
            // 0x11 of 78 or more bytes is the full Bluetooth layout at offset 3 and a USB 0x01 of
            // 64 or more the full one at offset 1; other 0x01 reports of at least 10 bytes get
            // only Basic.
            if (d[0] == 0x11 && n >= 78) o = 3;
            else if (d[0] == 0x01 && n >= 64 && !bt) o = 1;
            else { if (d[0] == 0x01 && n >= 10) Basic(s, d, 1); return; }
            Basic(s, d, o);
            byte b = d[o + 29];
            int lvl = b & 15;
            bool charging = (b & 16) != 0;
            // Charging level 5 gives 500/11 = 45 and level 11 gives 100; not charging, level 8
            // gives 80 and level 15 clamps to 100.
            s.Battery = Mathf.Clamp(charging ? lvl * 100 / 11 : lvl * 10, 0, 100);
            Touch(s, d, o + 34, 942);
        }

        private static void Basic(PadState s, byte[] d, int o)
        {
            s.LX = Axis(d[o]); s.LY = -Axis(d[o + 1]); s.RX = Axis(d[o + 2]); s.RY = -Axis(d[o + 3]);
            // Only the low two bits of the third byte are kept, so Mute is never set by this
            // pad.
            Buttons(s, d[o + 4], d[o + 5], (byte)(d[o + 6] & 3));
            s.LT = d[o + 7] / 255f; s.RT = d[o + 8] / 255f;
        }

        protected override void Send(Feedback f, bool release)
        {
            // Only rumble and lightbar are sent; profiles, speaker and Leds are ignored. The
            // highest index is valid + 7, 8 on USB.
            var r = new byte[outLen];
            int valid;
            if (bt)
            {
                r[0] = 0x11; r[1] = 0xC4; r[2] = 0x00;
                valid = 3;
            }
            else { r[0] = 0x05; valid = 1; }
            r[valid] = 0x07; // enable rumble + lightbar
            r[valid + 3] = (byte)(Mathf.Clamp01(f.High) * 255);
            r[valid + 4] = (byte)(Mathf.Clamp01(f.Low) * 255);
            // The cleared Feedback already zeroes the motors; the lightbar is left at (0, 0, 64).
            if (release) { r[valid + 5] = 0; r[valid + 6] = 0; r[valid + 7] = 64 /*faint*/; }
            else { r[valid + 5] = f.R; r[valid + 6] = f.G; r[valid + 7] = f.B; }
            if (bt) Hid.PutCrc(r);
            Write(r);
        }
    }

    internal static class Win
    {
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] public static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        [DllImport("user32.dll")] public static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        [DllImport("user32.dll")] public static extern uint MapVirtualKey(uint code, uint type);

        public static void Key(KeyCode k, bool down)
        {
            // Mouse0 to Mouse6 map to mouse button indexes 0 to 6.
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) { Mouse((int)k - (int)KeyCode.Mouse0, down); return; }
            bool ext; int vk = Vk(k, out ext);
            if (vk <= 0) return;
            // 2 is the key-up flag and 1 the extended-key flag; MapVirtualKey type 0 turns the
            // virtual key into its scan code.
            uint f = (down ? 0u : 2u) | (ext ? 1u : 0u);
            try { keybd_event((byte)vk, (byte)MapVirtualKey((uint)vk, 0), f, UIntPtr.Zero); } catch (Exception) { }
        }

        // notches: positive up
        public static void Wheel(int notches)
        {
            // 120 is one wheel notch, so 2 notches send 240.
            try { mouse_event(0x0800 /*MOUSEEVENTF_WHEEL*/, 0, 0, notches * 120, UIntPtr.Zero); } catch (Exception) { }
        }

        private static void Mouse(int button, bool down)
        {
            uint f; int data = 0;
            // 0 to 2 are left, right and middle; 3 and 4 are the X buttons, told apart by data 1
            // and 2; Mouse5 and Mouse6 send nothing.
            switch (button)
            {
                case 0: f = down ? 0x0002u : 0x0004u; break;
                case 1: f = down ? 0x0008u : 0x0010u; break;
                case 2: f = down ? 0x0020u : 0x0040u; break;
                case 3: f = down ? 0x0080u : 0x0100u; data = 1; break;
                case 4: f = down ? 0x0080u : 0x0100u; data = 2; break;
                default: return;
            }
            try { mouse_event(f, 0, 0, data, UIntPtr.Zero); } catch (Exception) { }
        }

        // returns 0 for anything this mod does not use
        static int Vk(KeyCode k, out bool ext)
        {
            ext = false;
            int i = (int)k;
            // These range checks need the KeyCode values to be contiguous: C gives 0x43, F12 gives
            // 0x7B, Keypad7 gives 0x67.
            if (i >= (int)KeyCode.A && i <= (int)KeyCode.Z) return 0x41 + (i - (int)KeyCode.A);
            if (i >= (int)KeyCode.Alpha0 && i <= (int)KeyCode.Alpha9) return 0x30 + (i - (int)KeyCode.Alpha0);
            if (i >= (int)KeyCode.F1 && i <= (int)KeyCode.F15) return 0x70 + (i - (int)KeyCode.F1);
            if (i >= (int)KeyCode.Keypad0 && i <= (int)KeyCode.Keypad9) return 0x60 + (i - (int)KeyCode.Keypad0);
            switch (k)
            {
                case KeyCode.Backspace: return 0x08;
                case KeyCode.Tab: return 0x09;
                case KeyCode.Return: return 0x0D;
                // Shares 0x0D with Return and differs only by the extended flag.
                case KeyCode.KeypadEnter: ext = true; return 0x0D;
                case KeyCode.Pause: return 0x13;
                case KeyCode.CapsLock: return 0x14;
                case KeyCode.Escape: return 0x1B;
                case KeyCode.Space: return 0x20;
                case KeyCode.PageUp: ext = true; return 0x21;
                case KeyCode.PageDown: ext = true; return 0x22;
                case KeyCode.End: ext = true; return 0x23;
                case KeyCode.Home: ext = true; return 0x24;
                case KeyCode.LeftArrow: ext = true; return 0x25;
                case KeyCode.UpArrow: ext = true; return 0x26;
                case KeyCode.RightArrow: ext = true; return 0x27;
                case KeyCode.DownArrow: ext = true; return 0x28;
                case KeyCode.Insert: ext = true; return 0x2D;
                case KeyCode.Delete: ext = true; return 0x2E;
                case KeyCode.KeypadMultiply: return 0x6A;
                case KeyCode.KeypadPlus: return 0x6B;
                case KeyCode.KeypadMinus: return 0x6D;
                case KeyCode.KeypadPeriod: return 0x6E;
                case KeyCode.KeypadDivide: ext = true; return 0x6F;
                case KeyCode.LeftShift: return 0xA0;
                case KeyCode.RightShift: return 0xA1;
                case KeyCode.LeftControl: return 0xA2;
                case KeyCode.RightControl: ext = true; return 0xA3;
                case KeyCode.LeftAlt: return 0xA4;
                case KeyCode.RightAlt: ext = true; return 0xA5;
                case KeyCode.BackQuote: return 0xC0;
                case KeyCode.LeftBracket: return 0xDB;
                case KeyCode.Backslash: return 0xDC;
                case KeyCode.RightBracket: return 0xDD;
                case KeyCode.Semicolon: return 0xBA;
                case KeyCode.Quote: return 0xDE;
                case KeyCode.Comma: return 0xBC;
                case KeyCode.Period: return 0xBE;
                case KeyCode.Slash: return 0xBF;
                case KeyCode.Equals: return 0xBB;
                case KeyCode.Minus: return 0xBD;
            }
            return 0;
        }

        public struct POINT { public int X, Y; }
        public struct RECT { public int L, T, R, B; }
    }

    // Keeps the UI event system from reading buttons and axes while a controller is active.
    public class PadSafeInput : UnityEngine.EventSystems.BaseInput
    {
        public override bool GetButtonDown(string buttonName)
        {
            // Only this and GetAxisRaw are filtered; every other BaseInput query passes through
            // while a pad is active.
            return Runner.PadActive ? false : base.GetButtonDown(buttonName);
        }
        public override float GetAxisRaw(string axisName)
        {
            return Runner.PadActive ? 0f : base.GetAxisRaw(axisName);
        }
    }
}
