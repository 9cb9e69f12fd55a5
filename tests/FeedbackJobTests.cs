/*
 * Drives a pad rig through game states and checks the feedback written back to the pad: lightbar
 * colour, player LEDs, motor strengths, adaptive trigger modes, pad speaker audio and the raw
 * output report layout. Each test builds a Rig with a pad kind and scripted input. It then changes
 * game objects such as health, energy, held items or Runner deadlines, and polls with rig.Until
 * until the newest report in rig.Outs matches. The helpers read fixed byte offsets from that
 * newest report. Static state such as PreRunScript.characterSelected and the Runner test deadlines
 * is put back by hand where a test changes it.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ControllerSupport.Tests
{
    public class FeedbackJobTests
    {
        /// <summary>
        /// Idle is a single "stall 9000" script entry. R2Held is one report with byte 6 at full,
        /// the byte ButtonsSendBinds moves across the R2 threshold.
        /// </summary>
        static readonly string[] Idle = { "stall 9000" };
        static readonly string[] R2Held = { Rig.DS(9000, r => r[6] = 255) };

        /// <summary>
        /// Returns 80 zero bytes while nothing has been sent, so offset checks inside Until can run
        /// before the first report without throwing.
        /// </summary>
        static byte[] Last(Rig rig) => rig.Outs.LastOrDefault() ?? new byte[80];

        /// <summary>
        /// Compares bytes 45, 46 and 47 of the newest report with an RGB triple, allowing each
        /// channel to differ by tol; tol 0 demands an exact match.
        /// </summary>
        static bool Rgb(Rig rig, int r, int g, int b, int tol = 8)
        {
            var o = Last(rig);
            return Math.Abs(o[45] - r) <= tol && Math.Abs(o[46] - g) <= tol && Math.Abs(o[47] - b) <= tol;
        }

        /// <summary>
        /// Puts a new Item, whose GameObject and id both use the given string, into the body's
        /// first item slot, replacing whatever was there; the returned Item lets a test attach a
        /// GunScript to its GameObject.
        /// </summary>
        static Item Hold(Body b, string id)
        {
            var it = new GameObject(id).AddComponent<Item>();
            it.id = id;
            return b.items[0] = it;
        }

        [Fact]
        public void LightbarShowsCharacterHealthSleepDeathAndEffects()
        {
            // Menu colour of the selected character, then health green -> red-ish, asleep blue, dying flashes, dead dark red.
            using var rig = new Rig("dualsense", Idle, scene: () => { PlayerCamera.main = null; PreRunScript.characterSelected = 2; });
            // With no player camera and character 2 selected, the menu colour for that character
            // comes first.
            rig.Until(() => Rgb(rig, 198, 132, 219));
            var b = Host.Player();
            rig.Until(() => Rgb(rig, 0, 255, 51));
            // Setting every limb's skin and muscle health to 20 moves the colour from healthy
            // green to 255, 86, 0.
            foreach (var l in b.limbs) l.skinHealth = l.muscleHealth = 20;
            rig.Until(() => Rgb(rig, 255, 86, 0));
            b.isDying = true;
            // The dying flash is checked at both ends, full red and then 17, 0, 0, each with an
            // exact match so an in-between frame cannot satisfy it.
            rig.Until(() => Rgb(rig, 255, 0, 0, 0));
            rig.Until(() => Rgb(rig, 17, 0, 0, 0));
            b.sleeping = true;
            rig.Until(() => Rgb(rig, 0, 12, 63));
            b.alive = false;
            // The dead colour is checked loosely: red above blue, red at most 41 and green under
            // 5.
            rig.Until(() => { var o = Last(rig); return o[45] > o[47] && o[45] <= 41 && o[46] < 5; });
            // characterSelected is static, so it is put back to 0 for later tests.
            PreRunScript.characterSelected = 0;
        }

        [Fact]
        public void PlayerLightsShowEnergy()
        {
            // Pattern 4 in menus, one dot per 20 energy in a run, blinking at one dot.
            using var rig = new Rig("dualsense", Idle, scene: () => PlayerCamera.main = null);
            // Waits for a first report before reading byte 44, then expects pattern 4 while no run
            // is active.
            rig.Until(() => rig.Outs.Count > 0 && Last(rig)[44] == 4);
            var b = Host.Player();
            b.energy = 45;
            rig.Until(() => Last(rig)[44] == 7);
            b.energy = 15;
            // Counting from n skips reports sent before energy dropped to 15; blinking shows as
            // byte 44 taking both 1 and 0 among the later reports.
            int n = rig.Outs.Count;
            rig.Until(() => rig.Outs.Skip(n).Any(o => o[44] == 1) && rig.Outs.Skip(n).Any(o => o[44] == 0));
        }

        [Fact]
        public void RumbleForHitsHeartbeatShotsToolsAndTest()
        {
            // Motor bytes (high r[3], low r[4]) for a hit, the dying heartbeat, two gun kinds, a drill and the test rumble.
            Body b = null;
            using var rig = new Rig("dualsense", R2Held, scene: () => b = Host.Player());
            int n = 0;
            // Saw scans only reports after index n. A negative lo accepts any nonzero low motor
            // value instead of an exact one.
            bool Saw(int hi, int lo) => rig.Outs.Skip(n).Any(o => o[3] == hi && (lo < 0 ? o[4] > 0 : o[4] == lo));
            bool Still() => Last(rig)[3] == 0 && Last(rig)[4] == 0;
            rig.Until(() => rig.Outs.Count > 0);
            // Dropping limb 0's skin health to 90 counts as a hit, giving 61 and 102.
            b.limbs[0].skinHealth = 90;
            rig.Until(() => Saw(61, 102));
            rig.Until(Still);
            n = rig.Outs.Count;
            // While dying, the heartbeat drives only the low motor, at 114.
            b.isDying = true;
            rig.Until(() => Saw(0, 114));
            b.isDying = false;
            var g = Hold(b, "gun").gameObject.AddComponent<GunScript>();
            g.ammoType = GunScript.AmmoType.Energy;
            n = rig.Outs.Count;
            // Fire is called on every poll, so shots keep coming until a pulse with the expected
            // strengths appears after n.
            rig.Until(() => { g.Fire(); return Saw(124, 178); });
            g.firingMode = GunScript.FiringMode.Shotgun;
            n = rig.Outs.Count;
            // Switching the same energy gun to shotgun mode changes the pulse to 178 and 255.
            rig.Until(() => { g.Fire(); return Saw(178, 255); });
            // Holding "heavydrill" replaces the gun in slot 0. Clearing the slot must bring both
            // motors back to zero.
            Hold(b, "heavydrill");
            rig.Until(() => Saw(38, -1));
            b.items[0] = null;
            rig.Until(Still);
            n = rig.Outs.Count;
            // TestRumbleUntil is an unscaled-time deadline. 153 and 204 are 0.6 and 0.8 of 255,
            // and setting the deadline to 0 must let the motors go still.
            Runner.TestRumbleUntil = Time.unscaledTime + 9f;
            rig.Until(() => Saw(153, 204));
            Runner.TestRumbleUntil = 0;
            rig.Until(Still);
        }

        [Fact]
        public void AdaptiveTriggersLockShapeAndVibrate()
        {
            // Trigger modes in the right (r[11]) and left (r[22]) blocks: locks, gun states, drill, test effect.
            Body b = null;
            using var rig = new Rig("dualsense", R2Held, scene: () => b = Host.Player());
            bool Tr(int right, int left) => Last(rig)[11] == right && Last(rig)[22] == left;
            // Sleeping or unconscious expects mode 1 on both triggers; awake and empty-handed
            // expects mode 5 on both.
            b.sleeping = true;
            rig.Until(() => Tr(1, 1));
            b.sleeping = false;
            rig.Until(() => Tr(5, 5));
            b.conscious = false;
            rig.Until(() => Tr(1, 1));
            b.conscious = true;
            var g = Hold(b, "gun").gameObject.AddComponent<GunScript>();
            // A gun on safe gives mode 1 on the right trigger only.
            g.safe = true;
            rig.Until(() => Tr(1, 5));
            g.safe = false;
            // Off safety, the right block becomes mode 0x25, with byte 12 reading 12 while the
            // chamber is empty and 20 once a live round is chambered.
            rig.Until(() => Tr(0x25, 5) && Last(rig)[12] == 12);
            g.roundInChamber = GunScript.RoundInChamber.Live;
            rig.Until(() => Tr(0x25, 5) && Last(rig)[12] == 20);
            // Firing switches the right block to mode 0x26 with byte 20 at 40. The heavy drill
            // keeps 0x26 but with 22.
            rig.Until(() => { g.Fire(); return Last(rig)[11] == 0x26 && Last(rig)[20] == 40; });
            Hold(b, "heavydrill");
            rig.Until(() => Tr(0x26, 5) && Last(rig)[20] == 22);
            b.items[0] = null;
            // The slot is emptied first, so the test effect alone sets 0x25 on the right and 1 on
            // the left.
            Runner.TestTriggersUntil = Time.unscaledTime + 1f;
            rig.Until(() => Tr(0x25, 1));
        }

        [Fact]
        public void PadSpeakerPlaysWoundViewAlarm()
        {
            // The wound view's loop (once its clip has loaded) and the hooked alarm sound play on the pad; they stop when the view closes or the pad drops.
            PlayerCamera cam = null;
            using var rig = new Rig("dualsense", new[] { "stall 3000" }, scene: () =>
            {
                // 32000 samples at 8000 Hz makes a 4 s mono clip. It is both the wound view's
                // looping clip and uiSounds[3], the clip later played through Sound.Play.
                var clip = AudioClip.Create("alarm", 32000, 1, 8000, false);
                clip.SetData(Enumerable.Range(0, 32000).Select(i => MathF.Sin(i * 0.3f)).ToArray(), 0);
                Host.Player();
                cam = PlayerCamera.main;
                cam.uiSounds = new AudioClip[4];
                cam.uiSounds[3] = clip;
                var src = cam.woundView.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                cam.woundView.SetActive(true);
                src.Play();
                // The load state is set to Loading after Play, so the first 0.3 s must produce no
                // audio lines.
                clip.loadState = AudioDataLoadState.Loading;
            });
            int Audio() => rig.Log.Count(l => l.StartsWith("audio "));
            rig.Run(0.3f);
            Assert.Equal(0, Audio());
            cam.uiSounds[3].loadState = AudioDataLoadState.Loaded;
            rig.Until(() => Audio() > 0);
            // Once audio flows, the newest report is expected to carry 0xAF in byte 1 and 0x64 in
            // byte 6.
            Assert.Equal(0xAF, Last(rig)[1]);
            Assert.Equal(0x64, Last(rig)[6]);
            cam.woundView.SetActive(false);
            // One 0.3 s run after the view closes lets playback settle; a second run must then add
            // no audio lines.
            rig.Run(0.3f);
            int n = Audio();
            rig.Run(0.3f);
            Assert.Equal(n, Audio());
            // Playing uiSounds[3] through Sound.Play must reach the pad again.
            Sound.Play(cam.uiSounds[3], Vector2.zero, false, false, null, 1f, 1f, false, true);
            rig.Until(() => Audio() > n);
            // The "stall 3000" script ends in a disconnect, after which the audio count must stay
            // put.
            rig.Until(() => rig.Output.Contains("disconnected"));
            n = Audio();
            rig.Run(0.3f);
            Assert.Equal(n, Audio());
        }

        [Fact]
        public void OutputReportLayoutsResendAndRelease()
        {
            // Header, length, motors, colour and CRC of the four report kinds; steady resend every 2 s; release on close.
            foreach (var (kind, bt) in new[] { ("dualsense", false), ("dualsense", true), ("ds4", false), ("ds4", true) })
            {
                using var rig = new Rig(kind, Idle, bt, scene: () => { PlayerCamera.main = null; PreRunScript.characterSelected = 0; });
                bool ds = kind == "dualsense";
                // p is where the payload starts after the header, m the high motor byte and c the
                // first colour byte. Examples: a "dualsense" on Bluetooth has p 3, motors at 5 and
                // 6, colour at 47; a "dualsense" on USB has colour at 45; a "ds4" on USB has p 1,
                // motors at 4 and 5, colour at 6.
                int p = bt ? 3 : 1, m = ds ? p + 2 : p + 3, c = ds ? p + 44 : p + 5;
                byte[] head = ds ? (bt ? new byte[] { 0x31, 0, 0x10, 0x0F, 0x15 } : new byte[] { 2, 0x0F, 0x15 })
                    : (bt ? new byte[] { 0x11, 0xC4, 0, 7 } : new byte[] { 5, 7 });
                rig.Until(() => rig.Outs.Count > 0);
                Runner.TestRumbleUntil = Time.unscaledTime + 9f;
                rig.Until(() => rig.Outs.Any(o => o[m] == 153 && o[m + 1] == 204));
                Runner.TestRumbleUntil = 0;
                // Waits for the colour 255, 114, 20 with the low motor back at zero, so the rumble
                // has fully ended before the layout checks.
                rig.Until(() => Last(rig)[c] == 255 && Last(rig)[c + 1] == 114 && Last(rig)[c + 2] == 20 && Last(rig)[m + 1] == 0);
                var r = rig.Outs[0];
                Assert.Equal(ds ? (bt ? 78 : 48) : (bt ? 78 : 32), r.Length);
                Assert.Equal(head, r[..head.Length]);
                if (bt)
                    Assert.All(rig.Outs, o => Assert.Equal(Hid.Crc32Seeded(o, 74), BitConverter.ToUInt32(o, 74)));
                if (ds && bt)
                    Assert.Equal(Enumerable.Range(0, rig.Outs.Count).Select(i => (byte)((i & 15) << 4)), rig.Outs.Select(o => o[1]));
                if (!ds && !bt)
                {
                    int n = rig.Outs.Count;
                    rig.Run(2.5f);
                    // Over 2.5 s with nothing changing, a "ds4" on USB sends exactly one more
                    // report, the steady resend.
                    Assert.Equal(n + 1, rig.Outs.Count);
                }
                // After support is turned off, one 0.1 s run must end in the release report
                // compared below.
                Plugin.Enabled.Value = false;
                rig.Run(0.1f);
                r = Last(rig);
                Assert.Equal(ds ? new byte[] { 8, 0, 0, 0 } : new byte[] { 0, 0, 64 }, ds ? r[(p + 1)..(p + 5)] : r[c..(c + 3)]);
            }
        }
    }
}
