/*
 * Checks the rules behind the pad code one piece at a time: trigger effect blocks, report parsing,
 * the Bluetooth CRC, feedback signature caching and send rate, the stick deadzone, key reference
 * counts, bind stepping in ControllerTab, rasterised Art shapes and PadSpeaker resampling. Private
 * methods and fields are reached through reflection with the Call, F and Get helpers. Where a
 * Runner is needed, an empty Rig of kind "none" provides one. PadSpeaker's static state is reset
 * around its test.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

namespace ControllerSupport.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Covers public and non-public, static and instance members, so private methods and fields
        /// can be reached.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        /// <summary>
        /// A Type argument calls a static method with no target; any other object calls an instance
        /// method on its runtime type. The lookup is by name only, so the name must not be
        /// overloaded.
        /// </summary>
        static object Call(object o, string name, params object[] a) => (o as Type ?? o.GetType()).GetMethod(name, Any).Invoke(o is Type ? null : o, a);
        /// <summary>
        /// Walks up BaseType until the field is found, so fields declared on HidPad are reachable
        /// from a subclass instance.
        /// </summary>
        static FieldInfo F(Type t, string name) => t.GetField(name, Any) ?? F(t.BaseType, name);
        static object Get(object o, string name) => F(o.GetType(), name).GetValue(o);

        /// <summary>
        /// A minimal HidPad that parses nothing and only counts Send calls, used to observe the
        /// send rules of HidPad.Apply.
        /// </summary>
        class CountPad : HidPad
        {
            public int Sent;
            public override string Name => "";
            public override PadKind Kind => PadKind.None;
            protected override void Parse(PadState s, byte[] d, int n) { }
            protected override void Send(Feedback f, bool release) => Sent++;
            protected override void Prepare() { }
        }

        // Resist/Weapon/Vibrate write the DualSense effect block (zones, levels, clamps), zero gives the off block, each call rewrites it all.
        [Theory]
        [InlineData(0, -4, 999, 0, "0100FF0000000000000000")]
        [InlineData(0, 10, 0, 0, "0500000000000000000000")]
        [InlineData(1, 255, 255, 255, "2580010700000000000000")]
        [InlineData(1, 150, 20, 100, "2560000200000000000000")]
        [InlineData(1, 0, 0, 10, "250C000000000000000000")]
        [InlineData(2, 300, 255, 0, "26FF03FFFFFF3F0000FF00")]
        [InlineData(2, 22, 100, 200, "2680030000401200001600")]
        [InlineData(2, 22, 0, 0, "0500000000000000000000")]
        [InlineData(2, 0, 100, 0, "0500000000000000000000")]
        public void TriggerEffectRules(int kind, int a, int b, int c, string hex)
        {
            // The block starts filled with 0xEE, so the expected hex shows that each call rewrites
            // all 11 bytes. For example, Resist with -4 and 999 clamps them to 0x00 and 0xFF after
            // mode 0x01. A zero second argument to Resist, or a zero level or frequency to
            // Vibrate, gives the off block: 0x05 followed by zeros.
            var blk = Enumerable.Repeat((byte)0xEE, 11).ToArray();
            if (kind == 0) Trig.Resist(blk, a, b); else if (kind == 1) Trig.Weapon(blk, a, b, c); else Trig.Vibrate(blk, a, b, c);
            Assert.Equal(hex, Convert.ToHexString(blk));
            // Every mode byte produced must pass Feedback.Safe, while 0x02 must not.
            Assert.True(Feedback.Safe(blk[0]));
            Assert.False(Feedback.Safe(0x02));
        }

        // DualSense and DS4 reports (USB, Bluetooth, short 0x01): sticks, triggers, buttons, hat diagonals, touch, battery.
        [Theory]
        [InlineData("ds", false, 0x01, 64, 1, "0 5 12 15 19", 0x13, 35)]
        [InlineData("ds", true, 0x31, 78, 3, "0 5 13 15 19", 0x0A, 100)]
        [InlineData("ds", true, 0x01, 64, 5, "0 5 13 14 19", 0, -1)]
        [InlineData("ds4", false, 0x01, 64, 7, "0 5 12 14", 0x15, 45)]
        [InlineData("ds4", true, 0x11, 78, 0, "0 5 12", 0x07, 70)]
        [InlineData("ds4", true, 0x01, 64, 8, "0 5", 0, -1)]
        public void Pads_ParseReports(string pad, bool bt, int id, int n, int hat, string downs, int bat, int battery)
        {
            HidPad p = pad == "ds" ? new DualSensePad(false) : new Ds4Pad();
            // Bluetooth is set through the private bt field. o is where the sticks begin: 2 for id
            // 0x31, 3 for 0x11, 1 otherwise.
            F(typeof(HidPad), "bt").SetValue(p, bt);
            int o = id == 0x31 ? 2 : id == 0x11 ? 3 : 1;
            // A full report carries battery and touch data. The basic layout, used for "ds4" and
            // for short reports, puts buttons at o+4 and triggers at o+7, while a full "dualsense"
            // report swaps them.
            bool full = battery >= 0, basic = pad == "ds4" || !full;
            var d = new byte[80];
            // A stick byte of 0xFF reads as 1 and 0x80 as 0. The Y axes are flipped, so the zero
            // LY byte gives 1 and the 0xFF RY byte gives -1.
            d[0] = (byte)id; d[o] = 0xFF; d[o + 2] = 0x80; d[o + 3] = 0xFF;
            int b = o + (basic ? 4 : 7), t = o + (basic ? 7 : 4), tp = o + (pad == "ds4" ? 34 : 32);
            // The hat fills the low nibble, with 0x20 adding button 0. Hat 8 is released and odd
            // values are diagonals that set two direction indices; for example hat 3 gives 13 and
            // 15. Right trigger 0x33 is 51/255 = 0.2.
            d[b] = (byte)(hat | 0x20); d[b + 1] = 2; d[b + 2] = 4; d[t] = 0xFF; d[t + 1] = 0x33;
            // The touch bytes use the same packing as Finger in InputJobTests. The zero byte at tp
            // marks finger 0 down, x is 0x34 plus the low nibble 6 of 0x56 shifted up (0x634), y
            // is 0x78 shifted by four plus the high nibble 5 (0x785), and 0x80 at tp+4 marks
            // finger 1 up.
            d[tp + 1] = 0x34; d[tp + 2] = 0x56; d[tp + 3] = 0x78; d[tp + 4] = 0x80;
            // Battery sits at o+29 on "ds4" and o+52 on full "dualsense" reports. Short reports
            // leave it at -1 and the touch fields cleared.
            d[o + (pad == "ds4" ? 29 : 52)] = (byte)bat;
            var s = new PadState(); s.Clear();
            Call(p, "Parse", s, d, n);
            Assert.Equal((1f, 1f, 0f, -1f, 1f, 0.2f), (s.LX, s.LY, s.RX, s.RY, s.LT, s.RT));
            Assert.Equal(downs, string.Join(" ", Enumerable.Range(0, 20).Where(i => s.Down[i])));
            Assert.Equal(battery, s.Battery);
            Assert.Equal(full ? (true, true, false, 0x634, 0x785) : (false, false, false, 0, 0), (s.HasTouch, s.T0, s.T1, s.T0X, s.T0Y));
        }

        // Bluetooth output reports end in the little-endian CRC-32 of seed byte 0xA2 and the report before it.
        [Theory]
        [InlineData(0x31)]
        [InlineData(0x11)]
        public void Hid_BluetoothOutputCrc(int id)
        {
            // "123456789" giving 0xCBF43926 is the standard CRC-32 check value, which pins
            // Crc32Plain to the plain algorithm.
            Assert.Equal(0xCBF43926u, Hid.Crc32Plain(Encoding.ASCII.GetBytes("123456789"), 9));
            var r = new byte[78]; r[0] = (byte)id; r[5] = 0x42; r[40] = 0x99;
            Hid.PutCrc(r);
            // The expected CRC is the plain CRC over the byte 0xA2 followed by the first 74 report
            // bytes.
            var data = new byte[] { 0xA2 }.Concat(r.Take(74)).ToArray();
            Assert.Equal(Hid.Crc32Plain(data, data.Length), BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(74)));
        }

        // Signature lays out triggers, motors, colour, speaker, LEDs and LightRaw, stays cached until Clear, which restores the off modes.
        [Fact]
        public void Feedback_SignatureCachedUntilClear()
        {
            // High 1.5 lies above range and shows as FF, and Low 0.5 shows as 7F. Only the first
            // five of LightRaw's six bytes enter the signature.
            var f = new Feedback { Low = 0.5f, High = 1.5f, R = 1, G = 2, B = 3, Speaker = true, Leds = 31, LightRaw = new byte[] { 9, 8, 7, 6, 5, 4 } };
            Trig.Resist(f.RightTrig, 10, 20); Trig.Resist(f.LeftTrig, 30, 40);
            var sig = f.Signature();
            string z16 = new string('0', 16);
            // Traced layout: 11 right-trigger bytes, 11 left, high then low motor, R, G, B,
            // speaker 01, LEDs 1F and five LightRaw bytes, 34 bytes in all.
            Assert.Equal("010A14" + z16 + "011E28" + z16 + "FF7F0102030" + "11F0908070605", Convert.ToHexString(sig));
            f.R = 99;
            // Changing R after Signature still returns the same array; only Clear refreshes it.
            Assert.Same(sig, f.Signature());
            f.Clear();
            // After Clear, both trigger blocks are the off mode 0x05 and every other byte is zero.
            Assert.Equal("05" + new string('0', 20) + "05" + new string('0', 44), Convert.ToHexString(f.Signature()));
        }

        // Apply sends the first feedback, holds changes within 1/60 s and unchanged feedback within 2 s.
        [Fact]
        public void HidPad_ApplyResendAndRate()
        {
            // lastSend is reached through reflection, so the time since the last send can be set
            // without waiting.
            var p = new CountPad(); var f = new Feedback(); var last = F(typeof(HidPad), "lastSend");
            // The first Apply sends and the identical second does not. The change right after is
            // held because under 1/60 s has passed.
            p.Apply(f); p.Apply(f);
            f.Clear(); f.R = 9; p.Apply(f);
            Assert.Equal(1, p.Sent);
            float now = Time.unscaledTime;
            // At 0.02 s, just over 1/60 s, the held change goes out.
            last.SetValue(p, now - 0.02f); p.Apply(f);
            Assert.Equal(2, p.Sent);
            // With nothing changed, 1.9 s since the last send gives no resend, and 2.1 s does.
            last.SetValue(p, now - 1.9f); p.Apply(f);
            Assert.Equal(2, p.Sent);
            last.SetValue(p, now - 2.1f); p.Apply(f);
            Assert.Equal(3, p.Sent);
        }

        // The radial deadzone zeroes inside it, rescales the rest to 0..1 keeping direction, and caps at 1.
        [Fact]
        public void Runner_RadialDeadzone()
        {
            // An empty rig of kind "none" only provides a Runner instance for the private rule
            // methods.
            using var rig = new Rig("none", new string[0]);
            var runner = UnityEngine.Object.FindObjectOfType<Runner>();
            (float, float) Dead(float x, float y)
            {
                var a = new object[] { x, y, 0f, 0f };
                // Dead writes its results into the last two arguments, which are read back from
                // the array after Invoke and rounded to four places.
                Call(runner, "Dead", a);
                return ((float)Math.Round((float)a[2], 4), (float)Math.Round((float)a[3], 4));
            }
            // The values fit a radius of 0.2 rescaled over 0.2..1. Magnitude 0.6 becomes (0.6 -
            // 0.2) / 0.8 = 0.5 in the same direction, so (0.36, -0.48) becomes (0.3, -0.4). (0.1,
            // 0.1) lies inside the radius, and (1, 1) has magnitude about 1.414 and is capped to
            // unit length.
            Assert.Equal((0.5f, 0f), Dead(0.6f, 0f));
            Assert.Equal((0.3f, -0.4f), Dead(0.36f, -0.48f));
            Assert.Equal((0f, 0f), Dead(0.1f, 0.1f));
            Assert.Equal((0.7071f, 0.7071f), Dead(1f, 1f));
        }

        // Keys are reference-counted per key, released as resolved at press time; speed cycle steps speed2, speed3, speed1.
        [Fact]
        public void Runner_KeyCountsAndSpeedCycle()
        {
            using var rig = new Rig("none", new string[0]);
            var runner = UnityEngine.Object.FindObjectOfType<Runner>();
            // Set takes a source index, the pressed state and a bind. Two sources holding the same
            // bind produce one key down, and the key goes up only when the last source releases.
            Call(runner, "Set", 0, true, "jump");
            Call(runner, "Set", 1, true, "jump");
            Call(runner, "Set", 0, false, "jump");
            Assert.Equal(new[] { "key 20 down" }, rig.Log.Where(l => l.StartsWith("key")));
            // Source 1 releases with bind "pause", yet the key pressed for "jump" is the one
            // released. Likewise, source 2 presses "left" and releases "right", and the "left" key
            // goes up.
            Call(runner, "Set", 1, false, "pause");
            Call(runner, "Set", 2, true, "left");
            Call(runner, "Set", 2, false, "right");
            Assert.Equal(new[] { "key 20 down", "key 20 up", "key 41 down", "key 41 up" }, rig.Log.Where(l => l.StartsWith("key")));
            // Resolve depends on timeScale and on earlier calls. Traced: scale 1 gives Alpha2,
            // then at scale 2 Alpha3, then Alpha1 twice, then back at scale 1 Alpha2.
            KeyCode Cycle(float scale) { Time.timeScale = scale; return (KeyCode)Call(runner, "Resolve", "speedcycle"); }
            Assert.Equal(new[] { KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha1, KeyCode.Alpha1, KeyCode.Alpha2 },
                new[] { Cycle(1), Cycle(2), Cycle(2), Cycle(2), Cycle(1) });
        }

        // Step wraps both ways with unknown or empty as the last entry; Nice ignores case and spaces and keeps unknown names.
        [Fact]
        public void ControllerTab_StepAndNice()
        {
            // Traced: "jump" backward wraps to "none" and "none" forward wraps to "jump". "bogus"
            // counts as the last entry, so forward gives "jump"; "" backward gives "precise", the
            // entry before the last. " Throw " is trimmed and matched before stepping to
            // "iteminteract".
            string Step(string cur, int dir) => (string)Call(typeof(ControllerTab), "Step", cur, dir);
            Assert.Equal(new[] { "none", "jump", "jump", "precise", "iteminteract" },
                new[] { Step("jump", -1), Step("none", 1), Step("bogus", 1), Step("", -1), Step(" Throw ", 1) });
            // Nice trims and ignores case to find the display name, and returns unknown names
            // unchanged.
            Assert.Equal("Cycle speed", Call(typeof(ControllerTab), "Nice", " SpeedCycle "));
            Assert.Equal("bogus", Call(typeof(ControllerTab), "Nice", "bogus"));
        }

        // Rasterised shapes: full alpha inside, none outside, about half on the edge, rows stored bottom up; Img loads and caches.
        [Fact]
        public void Art_ShapesAndImages()
        {
            // Reads the alpha at (x, y) from the flat pixel array, with row y counted from the
            // bottom.
            int A(Texture2D t, int x, int y) => t.GetPixels32()[y * t.width + x].a;
            Assert.Equal((255, 0), (A(Art.Disc, 32, 32), A(Art.Disc, 0, 0)));
            // Edge pixels are partly covered, so their alpha lands near half.
            Assert.InRange(A(Art.Disc, 2, 26), 100, 155);
            // The ring has a hollow centre, a solid band at x 5 on row 31 and soft edges at x 1
            // and 8.
            Assert.Equal((0, 255, 0), (A(Art.Ring, 32, 32), A(Art.Ring, 5, 31), A(Art.Ring, 0, 0)));
            Assert.InRange(A(Art.Ring, 1, 31), 100, 155);
            Assert.InRange(A(Art.Ring, 8, 31), 100, 155);
            // The pill is solid at (3, 16) and (48, 3) and transparent at the corner (3, 3).
            Assert.Equal((255, 255, 0), (A(Art.Pill, 3, 16), A(Art.Pill, 48, 3), A(Art.Pill, 3, 3)));
            Assert.Equal((255, 0), (A(Art.GTriangle, 20, 13), A(Art.GTriangle, 20, 50)));
            // A failed load is still stored under its name in the private imgs cache, and a found
            // image comes back as the same instance on a later call.
            Assert.Null(Art.Img("missing"));
            Assert.True(((IDictionary)F(typeof(Art), "imgs").GetValue(null)).Contains("missing"));
            var ic = Art.Img("ic_ps5");
            Assert.Equal((64, 64), (ic.width, ic.height));
            Assert.Same(ic, Art.Img("ic_ps5"));
        }

        // Clips resample to 48 kHz stereo by linear interpolation; a stopped loop runs out over the delay, or goes at once with none.
        [Fact]
        public void PadSpeaker_ResampleAndDelayedStop()
        {
            var sp = typeof(PadSpeaker);
            // PadSpeaker keeps static voices, so StopAll runs before the test and again in
            // finally.
            PadSpeaker.StopAll();
            var mono = AudioClip.Create("m", 22050, 1, 22050, false);
            mono.SetData(Enumerable.Range(0, 22050).Select(i => (float)i).ToArray(), 0);
            // A one-second 22050 Hz mono clip becomes 48000 stereo frames, 96000 floats. Output
            // frame 1 falls at source position 22050 / 48000 = 0.459375, and since each sample
            // equals its index, both channels read that value.
            var m = (float[])Call(sp, "Get", mono);
            Assert.Equal((96000, 0.459375f, 0.459375f), (m.Length, m[2], m[3]));
            var st = AudioClip.Create("s", 4, 2, 24000, false);
            st.SetData(new float[] { 0, 10, 1, 20, 2, 30, 3, 40 }, 0);
            // At 24000 Hz each new frame falls halfway between source frames. The last frame, past
            // the final source frame, repeats it (3, 40).
            Assert.Equal(new float[] { 0, 10, .5f, 15, 1, 20, 1.5f, 25, 2, 30, 2.5f, 35, 3, 40, 3, 40 }, (float[])Call(sp, "Get", st));
            var running = F(sp, "running");
            var voices = (IList)F(sp, "voices").GetValue(null);
            // running is set through reflection for the test and reset in finally.
            running.SetValue(null, true);
            try
            {
                PadSpeaker.Delay = 0.1f;
                PadSpeaker.StartLoop(st, 2, 1f);
                var loop = F(sp, "loop").GetValue(null);
                Assert.Equal(4, Get(loop, "Pos"));
                Call(sp, "Fill", new float[1536]);
                PadSpeaker.StopLoop();
                Assert.True(voices.Contains(loop) && !PadSpeaker.LoopPlaying);
                // With Delay 0.1, the stopped loop stays in voices and ends after 0.1 × 48000 =
                // 4800 frames. With Delay 0, StopLoop removes it at once.
                Assert.Equal(4800, Get(loop, "EndIn"));
                PadSpeaker.Delay = 0f;
                PadSpeaker.StartLoop(st, 0, 1f);
                loop = F(sp, "loop").GetValue(null);
                PadSpeaker.StopLoop();
                Assert.False(voices.Contains(loop));
            }
            finally { running.SetValue(null, false); PadSpeaker.StopAll(); }
        }
    }
}
