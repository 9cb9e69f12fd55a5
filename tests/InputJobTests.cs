/*
 * Checks the input side: connecting and dropping pads, turning buttons, triggers, sticks and
 * touchpad contacts into key, mouse and cursor lines in rig.Log, and guarding UI navigation while
 * a pad is active. Input is scripted as timed reports from Rig.DS, each with an edit that sets raw
 * report bytes, or as plain script lines such as "gone" and "stall". Most assertions compare the
 * order of log lines through InOrder, or the whole key and mouse sequence through Sent. Game state
 * such as pause, focus, timeScale and plugin settings is changed between polls to switch behaviour
 * mid-run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using static ControllerSupport.Tests.Rig;

namespace ControllerSupport.Tests
{
    public class InputJobTests
    {
        /// <summary>
        /// Each expected line is searched for strictly after the previous match, so the lines must
        /// appear in this order while other lines may come between them; a failure prints the whole
        /// log.
        /// </summary>
        static void InOrder(List<string> log, params string[] lines)
        {
            int at = -1;
            foreach (var l in lines)
                Assert.True((at = log.FindIndex(at + 1, x => x == l)) >= 0, l + " not in order in:\n" + string.Join("\n", log));
        }

        /// <summary>
        /// Keeps only key and mouse lines, dropping cursor moves and other log entries.
        /// </summary>
        static List<string> Sent(List<string> log) => log.Where(l => l.StartsWith("key") || l.StartsWith("mouse")).ToList();

        /// <summary>
        /// Parses "cursor x y" lines into integer pairs in log order.
        /// </summary>
        static List<(int x, int y)> Cursor(IEnumerable<string> log) => log.Where(l => l.StartsWith("cursor "))
            .Select(l => l.Split(' ')).Select(f => (int.Parse(f[1]), int.Parse(f[2]))).ToList();

        /// <summary>
        /// Splitting on part gives one more piece than there are occurrences; for example "a, b, c"
        /// split on ", " gives three pieces, so the count is 2.
        /// </summary>
        static int Count(string text, string part) => text.Split(part).Length - 1;

        // A DualSense on USB: feature 5, output reports, banner, battery logged once, banner again on a new title screen.
        [Fact]
        public void ConnectAPlayStationPad()
        {
            using var rig = new Rig("dualsense", new[] { DS(4000) });
            // Waits for both the banner and the battery line, then runs 0.3 s more so a repeated
            // battery line would show in the count.
            rig.Until(() => rig.Texts.Contains("DualSense (USB) connected") && rig.Output.Contains("DualSense (USB) battery about 85%."));
            rig.Run(0.3f);
            Assert.Contains("feature 5", rig.Log);
            // USB output reports for this pad start with id 2 and are 48 bytes long.
            Assert.Contains(rig.Outs, o => o[0] == 2 && o.Length == 48);
            Assert.Equal(1, Count(rig.Output, "battery about"));
            // At connect time the battery is not shown as a banner; it appears only after a
            // PreRunScript title object is created, together with the connect banner again.
            Assert.DoesNotContain("Battery about 85%", rig.Texts);
            new GameObject("Title").AddComponent<PreRunScript>();
            rig.Until(() => rig.Texts.Contains("Battery about 85%") && rig.Texts.Contains("DualSense (USB) connected"));
        }

        // An XInput pad: banner, A/RT/left stick send jump, attack and right; test rumble reaches XInputSetState.
        [Fact]
        public void ConnectAnXboxPad()
        {
            using var rig = new Rig("xbox", new[] { "200 0 0 0 0 0 0 0", "300 1000 0 255 32767 0 0 0", "3000 0 0 0 0 0 0 0" }, scene: () => Host.Player());
            rig.Until(() => rig.Log.Contains("key 20 up"));
            Assert.Contains("Xbox controller connected", rig.Texts);
            // The three inputs start and end together in the script, so all downs are expected
            // before all ups, with the attack bind showing as the "mouse 2 0"/"mouse 4 0" pair.
            InOrder(rig.Log, "key 44 down", "key 20 down", "mouse 2 0", "key 44 up", "key 20 up", "mouse 4 0");
            Runner.TestRumbleUntil = Time.unscaledTime + 0.3f;
            // 52428 and 39321 are about 0.8 and 0.6 of 65535, the same strengths the byte-sized
            // reports carry as 204 and 153. The last rumble line must be "0 0" once the window
            // ends.
            rig.Until(() => rig.Log.Contains("rumble 52428 39321"));
            rig.Until(() => rig.Log.Last() == "rumble 0 0");
        }

        // Unplug mid-run: banner, pause, held key released, found again after ~1 s; a stall drops it too (no second toggle).
        [Fact]
        public void DisconnectAndReconnect()
        {
            // The first report holds a button whose key 20 must be released on disconnect. "gone
            // 200" unplugs the pad, and the later "stall 2000" drops it without a gone entry.
            using var rig = new Rig("dualsense", new[] { DS(500, r => r[8] = 0x28), "gone 200", DS(1000), "stall 2000", DS(2000) }, scene: () => Host.Player());
            rig.Until(() => rig.Texts.Contains("DualSense (USB) disconnected"));
            float at = Time.unscaledTime;
            Assert.True(PauseHandler.paused);
            Assert.Contains(rig.Texts, t => t.StartsWith("Game paused"));
            InOrder(rig.Log, "key 20 down", "key 20 up");
            rig.Until(() => rig.Texts.Contains("DualSense (USB) connected"));
            // Reconnection is expected between 0.8 and 1.6 s after the disconnect banner.
            Assert.InRange(Time.unscaledTime - at, 0.8f, 1.6f);
            rig.Until(() => rig.Texts.Contains("DualSense (USB) disconnected"));
            // The second drop finds the game already paused, so Output holds one message that
            // paused and one plain disconnect message.
            Assert.True(PauseHandler.paused);
            Assert.Contains("DualSense (USB) disconnected, paused the game.", rig.Output);
            Assert.Contains("DualSense (USB) disconnected.", rig.Output);
        }

        // Buttons and L2/R2 send their binds, R2 only past the threshold; speed cycle steps; a shared key waits for both.
        [Fact]
        public void ButtonsSendBinds()
        {
            // Each of the three hatUp presses is released before the next, with timeScale changed
            // between them, so the speed cycle sends a different key each time (32, 33, then 31).
            Action<byte[]> hatUp = r => r[8] = 0;
            // Byte 5 at full sends the "mouse 8 0"/"mouse 10 0" pair. Byte 6 at 0x60 sends
            // nothing, while 0x70 passes the threshold and sends "mouse 2 0"/"mouse 4 0".
            using var rig = new Rig("dualsense", new[] {
                DS(200, r => { r[8] = 0xD8; r[9] = 1; r[5] = 255; r[6] = 0x60; }), DS(200), DS(200, r => r[6] = 0x70), DS(200),
                DS(200, hatUp), DS(200), DS(200, hatUp), DS(200), DS(200, hatUp), DS(200),
                DS(200, r => r[8] = 0x28), DS(200, r => { r[8] = 0x28; r[10] = 4; }), DS(200, r => { r[8] = 0x88; r[10] = 4; }), DS(1000) },
                scene: () => Host.Player());
            Plugin.Map[(int)Btn.Mute].Value = "jump";
            rig.Until(() => rig.Log.Contains("key 32 down"));
            Time.timeScale = 2f;
            rig.Until(() => rig.Log.Contains("key 33 down"));
            Time.timeScale = 3f;
            rig.Until(() => rig.Log.Contains("key 20 up"));
            // This is the full ordered sequence of key and mouse lines, so any extra press,
            // missing release or reordering fails.
            Assert.Equal(new[] {
                "key 51 down", "key 45 down", "key 58 down", "key 09 down", "mouse 8 0",
                "key 51 up", "key 45 up", "key 58 up", "key 09 up", "mouse 10 0", "mouse 2 0", "mouse 4 0",
                "key 32 down", "key 32 up", "key 33 down", "key 33 up", "key 31 down", "key 31 up",
                "key 20 down", "key 58 down", "key 58 up", "key 20 up" }, Sent(rig.Log));
        }

        // Cross clicks in a menu; held keys are released on focus loss and when support is turned off.
        [Fact]
        public void MenuClickAndReleaseOnFocusLossOrOff()
        {
            using var rig = new Rig("dualsense", new[] { DS(200, r => r[8] = 0x28), DS(200), DS(3000, r => r[9] = 0x20) }, scene: () => Host.Player());
            // Paused counts as a menu, so the cross report gives the click pair, and the long
            // report with byte 9 at 0x20 holds key 1B down.
            PauseHandler.paused = true;
            rig.Until(() => rig.Log.Contains("key 1B down"));
            // Losing focus releases the held key. Regaining focus presses it again because the
            // report still holds the button, and disabling support releases it a second time.
            Application.isFocused = false;
            rig.Until(() => rig.Log.Contains("key 1B up"));
            Application.isFocused = true;
            rig.Until(() => rig.Log.Count(l => l == "key 1B down") == 2);
            Plugin.Enabled.Value = false;
            rig.Until(() => rig.Log.Count(l => l == "key 1B up") == 2);
            Assert.Equal(new[] { "mouse 2 0", "mouse 4 0", "key 1B down", "key 1B up", "key 1B down", "key 1B up" }, Sent(rig.Log));
        }

        // Left stick holds D/W; right stick moves the cursor, slower while precise, clamped, inverted Y when set.
        [Fact]
        public void Sticks()
        {
            // Bytes 1 to 4 are the left and right stick axes as the parser reads them. The first
            // report pushes both sticks right and up, later ones keep only the right stick right,
            // and the third adds the buttons that hold precise mode (key 45 in the log).
            using var rig = new Rig("dualsense", new[] {
                DS(250, r => { r[1] = r[3] = 0xFF; r[2] = r[4] = 0; }), DS(250, r => r[3] = 0xFF),
                DS(250, r => { r[3] = 0xFF; r[8] = 0x18; r[9] = 0x80; }), DS(800, r => r[3] = 0xFF), DS(1000, r => r[4] = 0) });
            // Cursor x never passes 2019, so reaching 2019 shows the clamp has been hit.
            rig.Until(() => Cursor(rig.Log).Any(c => c.x >= 2019));
            Plugin.InvertLookY.Value = true;
            // With Y inverted, the same stick direction must move the cursor down, with y rising
            // more than 30 above its last value.
            int n = rig.Log.Count, y0 = Cursor(rig.Log).Last().y;
            rig.Until(() => Cursor(rig.Log.Skip(n)).Any(c => c.y > y0 + 30));
            var log = rig.Log;
            InOrder(log, "key 44 down", "key 57 down", "key 44 up", "key 57 up", "key 45 down", "key 45 up");
            var first = Cursor(log)[0];
            Assert.True(first.x > 1060 && first.y < 590, $"first move {first}");
            // Averages the x distance per cursor line between two marker lines, giving a
            // per-update speed that can be compared across phases.
            double Step(string from, string to)
            {
                var s = Cursor(log.Take(log.IndexOf(to)).Skip(log.IndexOf(from)));
                return (s.Last().x - s[0].x) / (s.Count - 1.0);
            }
            double normal = Step("key 57 up", "key 45 down"), precise = Step("key 45 down", "key 45 up");
            // Precise mode must move under 60% as far per update as normal mode.
            Assert.True(precise > 0 && precise < normal * 0.6, $"precise {precise}, normal {normal}");
            Assert.DoesNotContain(Cursor(log), c => c.x > 2019);
        }

        /// <summary>
        /// Packs a touch contact at offset at: a zero first byte marks it as touching, then 12-bit
        /// x and y share the middle byte. For example x 800 (0x320) and y 300 (0x12C) give the
        /// bytes 0, 0x20, 0xC3, 0x12.
        /// </summary>
        static void Finger(byte[] r, int at, int x, int y)
        {
            r[at] = 0; r[at + 1] = (byte)x; r[at + 2] = (byte)(x >> 8 | y << 4); r[at + 3] = (byte)(y >> 4);
        }

        /// <summary>
        /// Holds one finger at x 800 (and a second at 1100 when fingers is 2) at height y for ms;
        /// click sets bit 1 of byte 10.
        /// </summary>
        static string Touch(int ms, int y, int fingers = 1, bool click = false) => DS(ms, r =>
        {
            Finger(r, 33, 800, y);
            if (fingers == 2) Finger(r, 37, 1100, y);
            if (click) r[10] |= 2;
        });

        // Slide moves the cursor; only a short still tap clicks; press clicks left/right by fingers; two fingers scroll, inverted when set.
        [Fact]
        public void Touchpad()
        {
            // Only the first slide, x 500 to 600, may move the cursor. The 400 ms still touch is
            // too long to click, the 100 ms one taps, presses click left with one finger and right
            // with two, and the two-finger pairs move y from 300 to 390 to scroll.
            using var rig = new Rig("dualsense", new[] {
                DS(70, r => Finger(r, 33, 500, 500)), DS(70, r => Finger(r, 33, 600, 500)), DS(150), Touch(400, 300), DS(150),
                Touch(100, 300), DS(200), Touch(150, 300, 1, true), DS(150), Touch(150, 300, 2, true), DS(150),
                Touch(150, 300, 2), Touch(150, 390, 2), DS(200), Touch(150, 300, 2), Touch(150, 390, 2), DS(500) });
            rig.Until(() => rig.Log.Contains("mouse 800 240"));
            Plugin.InvertScroll.Value = true;
            rig.Until(() => rig.Log.Contains("mouse 800 -240"));
            // The slide moves the cursor once, to (1160, 590); no later touch may move it.
            Assert.Equal(new[] { (1160, 590) }, Cursor(rig.Log));
            Assert.Equal(new[] { "mouse 2 0", "mouse 4 0", "mouse 2 0", "mouse 4 0", "mouse 8 0", "mouse 10 0", "mouse 800 240", "mouse 800 -240" }, Sent(rig.Log));
        }

        // D-pad left/right on course select change the course by -1/+1 and send no key.
        [Fact]
        public void CourseSelect()
        {
            TutorialHandler t = null;
            using var rig = new Rig("dualsense", new[] { DS(150, r => r[8] = 6), DS(150), DS(150, r => r[8] = 2), DS(150), DS(150, r => r[8] = 2), DS(500) }, scene: () =>
            {
                t = TutorialHandler.main = new GameObject("Tutorial").AddComponent<TutorialHandler>();
                t.courseSelectScreen = new GameObject("Courses");
            });
            // Hat 6 moves the course to -1, and the two hat 2 presses take it via 0 to 1. Holding
            // still for 0.3 s must leave it at 1.
            rig.Until(() => t.selectedCourse == -1);
            rig.Until(() => t.selectedCourse == 1);
            rig.Run(0.3f);
            Assert.Equal(1, t.selectedCourse);
            // Course changes are applied directly, so no key or mouse line may appear.
            Assert.Empty(Sent(rig.Log));
        }

        // The input module gets a PadSafeInput that hides buttons and axes only while a pad is active.
        [Fact]
        public void UINavigationGuard()
        {
            StandaloneInputModule m = null;
            using var rig = new Rig("dualsense", new[] { DS(800) }, scene: () => m = new GameObject("Events").AddComponent<StandaloneInputModule>());
            // The Submit and Horizontal values are set before the pad is active, so the override
            // has something to hide.
            Input.SetButtonDown("Submit", true);
            Input.SetAxisRaw("Horizontal", 1f);
            rig.Until(() => m.inputOverride is PadSafeInput);
            Assert.False(m.inputOverride.GetButtonDown("Submit"));
            Assert.Equal(0f, m.inputOverride.GetAxisRaw("Horizontal"));
            // After the single 800 ms report runs out, PadActive turns false and the same calls
            // return the real values.
            rig.Until(() => !Runner.PadActive);
            Assert.True(m.inputOverride.GetButtonDown("Submit"));
            Assert.Equal(1f, m.inputOverride.GetAxisRaw("Horizontal"));
        }
    }
}
