/*
 * These tests drive the mod through a Rig built with a pad kind and a list of input report lines.
 * Some tests also pass a scene callback that builds the few game objects a feature needs, or a
 * beforeLoad callback. Each test then steps the rig with Until or Run and checks its Log, Texts,
 * Outs and Output. Each Rig is disposed by using, so every case starts from its own rig.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ControllerSupport.Tests
{
    public class UiJobTests
    {
        [Fact]
        public void BandageMinigame()
        {
            // Opening the minigame lets go of D; the stick puts the cursor on the circle, grabs when the roll meets the hand, lets go at centre.
            MinigameBase mg = null;
            BandageMinigame bm = null;
            // Three report lines are built with Rig.DS, and the first two are altered by their
            // lambdas before use.
            using var rig = new Rig("dualsense", new[] { Rig.DS(1000, r => r[1] = 0xFF), Rig.DS(1000, r => r[2] = 0), Rig.DS(500) }, scene: () =>
            {
                mg = MinigameBase.main = new GameObject("Minigame").AddComponent<MinigameBase>();
                mg.minigameScreen = new GameObject("Screen");
                mg.minigameScreen.transform.position = new Vector3(960, 540, 0);
                mg.handPos = new Vector2(0, 3);
                bm = new GameObject("Bandage").AddComponent<BandageMinigame>();
            });
            // The minigame is attached only after key 44 is seen down, so the next wait can prove
            // that opening it releases the key.
            rig.Until(() => rig.Log.Contains("key 44 down"));
            mg.currentMinigame = bm;
            rig.Until(() => rig.Log.Contains("key 44 up") && rig.Log.Contains("cursor 1380 590"));
            Assert.Contains("Rotate a stick to grab the roll and patch yourself up", rig.Texts);
            rig.Until(() => rig.Log.Contains("cursor 1060 270"));
            // There must be no grab before the roll angle is set, so the later grab can only come
            // from the angle change.
            Assert.DoesNotContain("mouse 2 0", rig.Log);
            bm.bandageAngle = 85;
            rig.Until(() => rig.Log.Contains("mouse 4 0"));
            var log = rig.Log;
            // Assert.InRange checks that the grab's log position lies between reaching 1060 270
            // and the release, so it happened on the circle and before centre. A missing grab
            // gives IndexOf -1, which fails.
            Assert.InRange(log.IndexOf("mouse 2 0"), log.IndexOf("cursor 1060 270"), log.IndexOf("mouse 4 0"));
        }

        [Fact]
        public void ContentWarningNamesThePadButton()
        {
            // "LMB" reads "Cross" / "A" while the pad is connected, and comes back once it is gone.
            foreach (var (kind, line, word) in new[] { ("dualsense", Rig.DS(800), "Cross"), ("xbox", "800 0 0 0 0 0 0 0", "A") })
            {
                TextMeshProUGUI text = null;
                using var rig = new Rig(kind, new[] { line }, scene: () =>
                {
                    var pr = PreRunScript.instance = new GameObject("PreRun").AddComponent<PreRunScript>();
                    pr.contentWarning = new GameObject("Warning");
                    text = new GameObject("Text").AddComponent<TextMeshProUGUI>();
                    text.transform.SetParent(pr.contentWarning.transform, false);
                    text.text = "Click LMB to continue";
                });
                rig.Until(() => text.text == "Click " + word + " to continue");
                // This only passes once the single report line has run out.
                rig.Until(() => text.text == "Click LMB to continue");
            }
        }

        /// <summary>
        /// SetParent with false keeps local values, so anchoredPosition and sizeDelta are relative
        /// to the parent.
        /// </summary>
        static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }

        static void Scroll(Rig rig, float y)
        {
            // The private static scroll offset on ControllerTab is set by reflection, then the rig
            // runs so later clicks see the scrolled page.
            typeof(ControllerTab).GetField("scroll", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Vector2(0, y));
            rig.Run(0.05f);
        }

        [Fact]
        public void ControllerTabPage()
        {
            // The tab is added and respaced; it opens the page over the game's rows, its buttons change and save settings; a game tab closes it.
            SettingsMenu menu = null;
            using var rig = new Rig("dualsense", new[] { Rig.DS(8000) }, scene: () =>
            {
                var canvas = new GameObject("Canvas").AddComponent<Canvas>().transform;
                menu = new GameObject("Menu").AddComponent<SettingsMenu>();
                menu.content = Rect("Content", Rect("Panel", canvas, 960, 540, 1075, 687), 0, 0, 1075, 687);
                menu.buttonOpen = new Sprite();
                menu.buttonClosed = new Sprite();
                for (int i = 0; i < 2; i++)
                {
                    var b = Rect("Tab" + i, canvas, i * 200, 1000, 180, 40).gameObject;
                    b.AddComponent<Image>();
                    menu.buttons.Add(b.AddComponent<Button>());
                    Rect("Label", b.transform, 0, 0, 180, 40).gameObject.AddComponent<TextMeshProUGUI>().text = "Tab";
                }
            });
            rig.Until(() => Runner.PadActive);
            // Single fails unless exactly one button named TabController was added.
            var tab = Object.FindObjectsOfType<Button>().Single(b => b.name == "TabController");
            Assert.Equal("Controller", tab.GetComponentInChildren<TMP_Text>(true).text);
            // The game's tabs start at x 0 and 200 (i * 200). After respacing they sit at 0 and
            // 100, and the new tab takes 200.
            Assert.Equal(new[] { 0f, 100f, 200f }, menu.buttons.Append(tab).Select(b => ((RectTransform)b.transform).anchoredPosition.x));
            menu.SelectTab(Setting.SettingCategory.Audio);
            var row = menu.content.GetChild(0).gameObject;
            tab.onClick.Invoke();
            rig.Run(0.1f);
            // Unity's bool conversion is false for a destroyed object, so this shows the game's
            // row was removed.
            Assert.False(row);
            Assert.Contains("DualSense (USB)", rig.Texts);
            Assert.Contains("Battery about 85%", rig.Texts);
            rig.Click("Test rumble");
            // Waits for an output report whose fifth byte is 204.
            rig.Until(() => rig.Outs.Any(o => o[4] == 204));
            rig.Click("OFF");
            // Clicking OFF turns InvertLookY on, and the next line checks that it was also written
            // to the config file.
            Assert.True(Plugin.InvertLookY.Value);
            Assert.Contains("InvertLookY = true", File.ReadAllText(rig.ConfigFile));
            // Scrolls down to reach the button mapping rows.
            Scroll(rig, 1000);
            rig.Click("Jump");
            rig.Click("Drop / throw", 1);
            // Map[0] and Map[1] have swapped their values.
            Assert.Equal(new[] { "throw", "jump" }, new[] { Plugin.Map[0].Value, Plugin.Map[1].Value });
            // Scrolls far enough to reach the reset button at the end of the page.
            Scroll(rig, 5000);
            rig.Click("Reset buttons to default");
            Assert.Equal(new[] { "jump", "throw" }, new[] { Plugin.Map[0].Value, Plugin.Map[1].Value });
            menu.SelectTab(Setting.SettingCategory.Gameplay);
            rig.Run(0.05f);
            Assert.False(ControllerTab.Active);
            Assert.DoesNotContain("Test rumble", rig.Texts);
        }

        [Fact]
        public void Banners()
        {
            // The connect banner shows, fades out after its hold, and the disconnect one follows; none when banners are off.
            using (var rig = new Rig("dualsense", new[] { Rig.DS(3800) }))
            {
                rig.Until(() => rig.Texts.Contains("DualSense (USB) connected"));
                float shown = Time.unscaledTime;
                rig.Until(() => !rig.Texts.Contains("DualSense (USB) connected"));
                // The connect banner stayed up for more than 3.3 seconds of unscaled time.
                Assert.True(Time.unscaledTime - shown > 3.3f);
                rig.Until(() => rig.Texts.Contains("DualSense (USB) disconnected"));
            }
            using var off = new Rig("dualsense", new[] { Rig.DS(300) }, beforeLoad: () =>
                File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "controllersupport.cfg"), "[General]\nShowMessages = false"));
            var seen = new System.Collections.Generic.List<string>();
            // Texts are collected during the whole run, so even a briefly shown banner would be
            // caught.
            off.Run(1f, () => seen.AddRange(off.Texts));
            Assert.Contains("DualSense (USB) disconnected.", off.Output);
            // Matching "connected" also covers "disconnected", so neither banner appeared.
            Assert.DoesNotContain(seen, t => t.Contains("connected"));
        }
    }
}
