/*
 * Adds a Controller tab to the game's settings menu and draws its page with IMGUI on top of the
 * menu's own panel. Patch hooks SettingsMenu.Start to clone the last tab button into a new tab,
 * and SettingsMenu.SelectTab to switch the page off again. It also hooks GunScript.Fire and one
 * Sound.Play overload to forward shots and sounds to Runner. Clicking the tab runs Open, which
 * empties the game's page and sets Active. Draw uses IMGUI calls, so it has to run inside an OnGUI
 * pass; it shows a picture of the pad with live input from Runner next to a scroll list that
 * writes the plugin's ConfigEntry settings and button map directly. The static fields menu, tab
 * and scroll, the layout cursors and the colours are shared by all of these, and they refer to the
 * menu instance last seen by StartPostfix.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace ControllerSupport {
  // A "Controller" entry in the settings menu: live button view, test buttons and all the
  // mod's settings with buttons you press instead of key names you have to read.
  internal static class ControllerTab {
    /// <summary>
    /// Set by Open and cleared by StartPostfix, SelectPrefix, and Draw once its menu is gone; Draw
    /// returns at once while it is false.
    /// </summary>
    internal static bool Active;

    /// <summary>
    /// The SettingsMenu whose Start ran last; Draw and SelectPrefix compare against it so that
    /// another or an older menu instance doesn't drive the page.
    /// </summary>
    static SettingsMenu menu;
    /// <summary>
    /// Button of the cloned tab, or null when cloning failed or hasn't yet run for the current
    /// menu.
    /// </summary>
    static Button tab;
    /// <summary>
    /// Scroll position of the settings list; Open resets it to zero.
    /// </summary>
    static Vector2 scroll;
    /// <summary>
    /// Makes Fail log only the first error it receives.
    /// </summary>
    static bool failed;
    static readonly Color Accent = new Color(0.35f, 0.8f, 1f);

    /// <summary>
    /// Applies up to four Harmony patches, each only if reflection finds its target, and returns
    /// how many were applied. An exception stops the remaining patches and is logged as a warning,
    /// so the count can be below four while earlier patches stay in place.
    /// </summary>
    public static int Patch(Harmony h) {
      int n = 0;
      try {
        var m = AccessTools.Method(typeof(SettingsMenu), "Start");
        if (m != null) {
          h.Patch(m, null,
              postfix: new HarmonyMethod(typeof(ControllerTab), nameof(StartPostfix)));
          n++;
        }
        var fire = AccessTools.Method(typeof(GunScript), "Fire");
        if (fire != null) {
          h.Patch(fire, null,
              postfix: new HarmonyMethod(typeof(ControllerTab), nameof(FirePostfix)));
          n++;
        }
        // Only the Sound.Play overload with exactly these nine parameter types is hooked; Harmony
        // binds SoundPostfix's clip and volume arguments to it by parameter name.
        var play = AccessTools.Method(typeof(Sound), "Play",
            new Type[] { typeof(AudioClip), typeof(Vector2), typeof(bool), typeof(bool), typeof(Transform), typeof(float), typeof(float), typeof(bool), typeof(bool) });
        if (play != null) {
          h.Patch(play, null,
              postfix: new HarmonyMethod(typeof(ControllerTab), nameof(SoundPostfix)));
          n++;
        }
        // A prefix, so Active is cleared before the game builds its own page for the chosen
        // category.
        var sel = AccessTools.Method(typeof(SettingsMenu), "SelectTab",
            new Type[] { typeof(Setting.SettingCategory) });
        if (sel != null) {
          h.Patch(sel, prefix: new HarmonyMethod(typeof(ControllerTab), nameof(SelectPrefix)));
          n++;
        }
      } catch (Exception e) {
        Plugin.Log.LogWarning("Couldn't add the Controller settings tab: " + e.Message);
      }
      return n;
    }

    /// <summary>
    /// Only the first exception is logged, with its full text, and later calls return at once, so
    /// an error repeated every frame appears once in the log.
    /// </summary>
    public static void Fail(Exception e) {
      if (failed) return;
      failed = true;
      Plugin.Log.LogWarning("Controller tab error: " + e);
    }

    // Every gun shot is passed on to the runner.
    static void FirePostfix(GunScript __instance) {
      Runner.GunFired(__instance);
    }

    // Every game sound, with its volume, is passed on to the runner.
    static void SoundPostfix(AudioClip clip, float volume) {
      // Exceptions from Runner are caught here and dropped, so the game's sound call itself goes
      // on.
      try { Runner.GameSound(clip, volume); } catch (Exception) { }
    }

    // Menu buttons are built fresh each time the settings menu starts: add our own tab.
    static void StartPostfix(SettingsMenu __instance) {
      // State is reset for the new menu before anything can fail, so if cloning throws, tab stays
      // null and the page stays off.
      Active = false;
      menu = __instance;
      tab = null;
      try {
        var bs = __instance.buttons;
        // At least two tabs are needed, because spacing is measured between the first and the
        // last.
        if (bs == null || bs.Count < 2) return;
        var first = bs[0].GetComponent<RectTransform>();
        var last = bs[bs.Count - 1].GetComponent<RectTransform>();
        float x0 = first.anchoredPosition.x, x1 = last.anchoredPosition.x;
        int count = bs.Count + 1;
        // Example: five game tabs with the first at x 100 and the last at x 500 give count 6 and
        // step (500-100)/5 = 80. The six tabs then sit at 100, 180, 260, 340, 420 and 500, each
        // min(original width, 76) wide.
        float step = (x1 - x0) / (count - 1);
        // Keep a gap between tabs so nothing overlaps.
        float w = Mathf.Min(first.sizeDelta.x, step - 4f);
        // Clone the last tab and spread all tabs, ours included, over the same width.
        var go = UnityEngine.Object.Instantiate(bs[bs.Count - 1].gameObject, last.parent, false);
        go.name = "TabController";
        // DestroyImmediate removes the other behaviours at once, before the GetComponent calls
        // below. Only Graphic and Selectable components stay on the clone.
        foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true)) {
          if (c is Graphic || c is Selectable) continue; // keep the tab's skin
          UnityEngine.Object.DestroyImmediate(c); // and drop everything else
        }
        // Indices below bs.Count move the game's own tabs. The last index is the clone, which
        // lands at x1, where the old last tab was.
        for (int i = 0; i < count; i++) {
          var rt = i < bs.Count ? bs[i].GetComponent<RectTransform>() : go.GetComponent<RectTransform>();
          rt.anchoredPosition = new Vector2(x0 + step * i, first.anchoredPosition.y);
          rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        }
        var label = go.GetComponentInChildren<TMP_Text>(true);
        if (label != null) label.text = "Controller";
        tab = go.GetComponent<Button>();
        // The click event is replaced, not extended, so the listeners copied from the game's tab
        // are dropped and a click only opens this page.
        tab.onClick = new Button.ButtonClickedEvent();
        // The menu is captured in a local, so the listener opens the instance this tab was built
        // for.
        var m = __instance;
        tab.onClick.AddListener(() => Open(m));
        var img = go.GetComponent<Image>();
        // The new tab starts unlit because it isn't selected yet.
        if (img != null) img.sprite = __instance.buttonClosed;
      } catch (Exception e) {
        Plugin.Log.LogWarning("Couldn't add the Controller settings tab: " + e.Message);
      }
    }

    // Whenever the game selects one of its tabs, our page closes and our tab goes unlit.
    static void SelectPrefix(SettingsMenu __instance) {
      // Runs for every SettingsMenu, but only the menu that owns the cloned tab gets its sprite
      // reset.
      Active = false;
      if (tab != null && menu == __instance) {
        var img = tab.GetComponent<Image>();
        if (img != null) img.sprite = __instance.buttonClosed;
      }
    }

    /// <summary>
    /// Empties the game's current page through its private spawnedSettings list, then marks every
    /// game tab closed and this one open. From then on Draw fills the emptied panel.
    /// </summary>
    static void Open(SettingsMenu m) {
      try {
        // Clear the current page: destroy its rows and reset the scrollbox.
        var f = AccessTools.Field(typeof(SettingsMenu), "spawnedSettings");
        var spawned = f != null ? f.GetValue(m) as List<GameObject> : null;
        if (spawned != null) {
          foreach (var o in spawned) {
            if (o != null) UnityEngine.Object.Destroy(o);
          }
          spawned.Clear();
        }
        if (m.content != null) {
          // Collapses the game's content height while the IMGUI page covers the panel.
          m.content.sizeDelta = new Vector2(m.content.sizeDelta.x, 0f);
        }
        foreach (var b in m.buttons) {
          b.GetComponent<Image>().sprite = m.buttonClosed;
        }
        if (tab != null) tab.GetComponent<Image>().sprite = m.buttonOpen;
        Active = true;
        scroll = Vector2.zero;
        PlayerCamera.PlayUISound("miniClick", 1f);
      } catch (Exception e) {
        Plugin.Log.LogWarning("Couldn't open the Controller tab: " + e.Message);
      }
    }

    // --- drawing: IMGUI over the settings panel ---

    static bool ScreenRect(out Rect r) {
      // Produces the screen rectangle, in IMGUI coordinates with a top-left origin, of the parent
      // of menu.content, or of content itself when the parent isn't a RectTransform. Returns false
      // when there is no menu.
      r = new Rect();
      if (menu == null || menu.content == null) return false;
      var panel = menu.content.parent as RectTransform;
      if (panel == null) panel = menu.content;
      var corners = new Vector3[4];
      panel.GetWorldCorners(corners);
      // Overlay canvases map to the screen without a camera; others use their own camera.
      var cv = panel.GetComponentInParent<Canvas>();
      Camera cam = null;
      if (cv != null) {
        cv = cv.rootCanvas;
        if (cv.renderMode != RenderMode.ScreenSpaceOverlay) cam = cv.worldCamera;
      }
      // corners[0] is the bottom-left corner and corners[2] the top-right. WorldToScreenPoint has
      // a bottom-left origin, so y is flipped with Screen.height. On a 1080-high screen with
      // corners at y 100 and 700, the rect starts at y 380 and is 600 tall.
      Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
      Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
      r = new Rect(a.x, Screen.height - b.y, b.x - a.x, b.y - a.y);
      // A panel 50 pixels or less in either direction counts as not shown, and nothing is drawn.
      return r.width > 50f && r.height > 50f;
    }

    static GUIStyle h1, h2, label, small, valueStyle, pill, letter, rowBtn;

    static void Styles() {
      // Styles are built on the first Draw, inside OnGUI, where GUI.skin is available; a non-null
      // h1 marks the whole set as built.
      if (h1 != null) return;
      h1 = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold };
      h1.normal.textColor = Color.white;
      h2 = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
      h2.normal.textColor = new Color(1f, 0.78f, 0.3f);
      label = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, wordWrap = false };
      label.normal.textColor = new Color(0.9f, 0.9f, 0.9f);
      small = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = true };
      small.normal.textColor = new Color(0.75f, 0.75f, 0.78f);
      valueStyle = new GUIStyle(label) { alignment = TextAnchor.MiddleRight };
      pill = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
      rowBtn = new GUIStyle(GUI.skin.button) { fontSize = 15 };
      letter = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
    }

    public static void Draw() {
      if (!Active) return;
      // The page switches itself off when its menu is no longer the current instance or is hidden.
      // It then stays off until the tab is clicked again.
      if (menu == null || SettingsMenu.instance != menu || !menu.gameObject.activeInHierarchy) {
        Active = false;
        return;
      }
      Rect r;
      if (!ScreenRect(out r)) return;
      Styles();

      // The page is laid out in a fixed 1075x687 space and scaled evenly to fit the panel.
      // Example: a 1612x1030 panel gives s = min(1.4995, 1.4993), about 1.4993. Panel then gets
      // about 1075.2x687, so the tighter side has exactly the design size and the other a little
      // more.
      const float W = 1075f, H = 687f;
      float s = Mathf.Min(r.width / W, r.height / H);
      var old = GUI.matrix;
      // The offset and scale are multiplied in front of the existing matrix, and the finally block
      // restores that matrix even if Panel throws.
      GUI.matrix = Matrix4x4.TRS(new Vector3(r.x, r.y, 0), Quaternion.identity, new Vector3(s, s, 1)) * old;
      try {
        Panel(r.width / s, r.height / s);
      } finally {
        GUI.matrix = old;
      }
    }

    static void Fill(Rect r, Color c) {
      var old = GUI.color;
      GUI.color = c;
      // A tinted white texture draws a solid block of colour c.
      GUI.DrawTexture(r, Texture2D.whiteTexture);
      GUI.color = old;
    }

    static void Tex(Rect r, Texture t, Color c) {
      var old = GUI.color;
      GUI.color = c;
      // Draws t stretched over r, tinted by c, with alpha blending.
      GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true);
      GUI.color = old;
    }

    static void Panel(float w, float h) {
      // The title and live values come from the pad plugged in right now; the picture, names
      // and settings follow that pad, or the last one used while none is connected.
      var shown = Runner.Kind;
      var drive = shown == PadKind.None ? Runner.LastKind : shown;
      var st = shown != PadKind.None ? Runner.Live : null;
      GUI.Label(new Rect(16, 6, 540, 36), shown == PadKind.None ? "No controller connected" : Runner.PadName, h1);
      // The status line is chosen in order: no pad, support turned off, a known battery level
      // (Battery 0 or more), and otherwise plain "Connected".
      string status = shown == PadKind.None ? "Plug in or pair an Xbox, DualSense or DualShock 4 controller." :
          !Plugin.Enabled.Value ? "Controller support is turned off below." :
          st != null && st.Battery >= 0 ? "Battery about " + st.Battery + "%" : "Connected";
      GUI.Label(new Rect(18, 42, 540, 24), status, small);
      DrawPad(new Rect(10, 72, 540, 338), drive, st);

      float y = 420f;
      // The live readout and the test buttons appear only while a pad is connected, and y moves
      // down only for the lines actually drawn.
      if (st != null) {
        GUI.Label(new Rect(18, y, 540, 22), "Left stick  " + st.LX.ToString("0.00") + ", " + st.LY.ToString("0.00") + "     Right stick  " + st.RX.ToString("0.00") + ", " + st.RY.ToString("0.00"), small);
        y += 22f;
        string more = (drive == PadKind.Xbox ? "LT " : "L2 ") + Mathf.RoundToInt(st.LT * 100f) + "%     " + (drive == PadKind.Xbox ? "RT " : "R2 ") + Mathf.RoundToInt(st.RT * 100f) + "%";
        if (st.HasTouch) more += "     Touchpad fingers  " + ((st.T0 ? 1 : 0) + (st.T1 ? 1 : 0));
        GUI.Label(new Rect(18, y, 540, 22), more, small);
        y += 30f;
        // The test buttons set deadlines on Runner in Time.unscaledTime, which keeps running when
        // timeScale is 0.
        if (GUI.Button(new Rect(18, y, 160, 34), "Test rumble", pill)) Runner.TestRumbleUntil = Time.unscaledTime + 0.7f;
        if (drive == PadKind.DualSense && GUI.Button(new Rect(188, y, 170, 34), "Test triggers (4s)", pill)) Runner.TestTriggersUntil = Time.unscaledTime + 4f;
        y += 44f;
      }
      string tip = "Turn <b>Steam Input off</b> for this game (Steam > Properties > Controller), otherwise Steam and this mod fight over the controller.";
      if (drive != PadKind.Xbox) tip += "\nTouchpad: slide to move the cursor, press to click, two-finger press to right-click, two-finger slide to scroll.";
      // The tip takes the rest of the left column but is never less than 60 tall.
      GUI.Label(new Rect(18, y, 530, Mathf.Max(60f, h - y - 6f)), tip, small);

      // Right side: settings with buttons and no key names to read.
      var list = new Rect(570f, 6f, w - 576f, h - 12f);
      Fill(list, new Color(0, 0, 0, 0.25f));
      // Content height is SettingsHeight plus 34 for each button row, the same step Settings uses.
      // Example: PadKind.Xbox has 16 rows, so the height is 1280 + 544 = 1824.
      float total = SettingsHeight + 34f * Rows(drive).Count;
      scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, list.width - 20, total));
      Settings(list.width - 24, drive, st);
      GUI.EndScrollView();
    }

    // --- settings rows ---

    static float ry, rw;
    /// <summary>
    /// Everything apart from the button rows adds up to 1274: the starting 4, seven headers of 40,
    /// 28 toggles and sliders of 34, and 38 for the reset button. A new setting row needs this
    /// value raised, or the bottom of the list can't be scrolled into view.
    /// </summary>
    const float SettingsHeight = 1280f;

    static void Header(string text) {
      ry += 8f;
      GUI.Label(new Rect(10, ry, rw, 28), text, h2);
      ry += 32f;
    }

    /// <summary>
    /// A click flips the entry at once. The button is tinted green when on and grey when off, and
    /// the old backgroundColor is restored so later controls aren't tinted.
    /// </summary>
    static void Toggle(string text, ConfigEntry<bool> e) {
      GUI.Label(new Rect(14, ry, rw - 110, 30), text, label);
      var old = GUI.backgroundColor;
      GUI.backgroundColor = e.Value ? new Color(0.45f, 0.85f, 0.5f) : new Color(0.55f, 0.55f, 0.58f);
      if (GUI.Button(new Rect(rw - 90, ry + 2, 84, 26), e.Value ? "ON" : "OFF", pill)) e.Value = !e.Value;
      GUI.backgroundColor = old;
      ry += 34f;
    }

    static void Slider(string text, ConfigEntry<float> e, float min, float max, string fmt) {
      GUI.Label(new Rect(14, ry, 200, 30), text, label);
      float v = GUI.HorizontalSlider(new Rect(214, ry + 10, rw - 290, 20), e.Value, min, max);
      // Only a real move of the slider writes the entry, rounded to two decimals, so dragging to
      // 1.2349 stores 1.23. Just drawing the slider never rewrites the value.
      if (Mathf.Abs(v - e.Value) > 0.0001f) e.Value = Mathf.Round(v * 100f) / 100f;
      GUI.Label(new Rect(rw - 72, ry, 66, 30), e.Value.ToString(fmt), valueStyle);
      ry += 34f;
    }

    /// <summary>
    /// Every kind other than PadKind.Xbox, None included, gets the PlayStation names. Back reads
    /// Share only for DualShock4. A Btn without a case falls back to its enum name.
    /// </summary>
    internal static string BtnName(Btn b, PadKind k) {
      bool ps = k != PadKind.Xbox;
      switch (b) {
        case Btn.A: return ps ? "Cross" : "A";
        case Btn.B: return ps ? "Circle" : "B";
        case Btn.X: return ps ? "Square" : "X";
        case Btn.Y: return ps ? "Triangle" : "Y";
        case Btn.LB: return ps ? "L1" : "LB";
        case Btn.RB: return ps ? "R1" : "RB";
        case Btn.LT: return ps ? "L2" : "LT";
        case Btn.RT: return ps ? "R2" : "RT";
        case Btn.Back: return k == PadKind.DualShock4 ? "Share" : ps ? "Create" : "View";
        case Btn.Start: return ps ? "Options" : "Menu";
        case Btn.L3: return ps ? "L3 (left stick press)" : "Left stick press";
        case Btn.R3: return ps ? "R3 (right stick press)" : "Right stick press";
        case Btn.DUp: return "D-pad up";
        case Btn.DDown: return "D-pad down";
        case Btn.DLeft: return "D-pad left";
        case Btn.DRight: return "D-pad right";
        case Btn.Touch: return "Touchpad press";
        case Btn.Touch2: return "Touchpad two-finger press";
        case Btn.PS: return "PS button";
        case Btn.Mute: return "Mute button";
      }
      return b.ToString();
    }

    // Buttons that the connected pad can never press are left out of the list rather than
    // listed as dead rows.
    static List<Btn> Rows(PadKind k) {
      var list = new List<Btn>();
      for (int i = 0; i < 20; i++) {
        var b = (Btn)i;
        if (k == PadKind.Xbox && (b == Btn.Touch || b == Btn.Touch2 || b == Btn.PS || b == Btn.Mute)) continue;
        if (k == PadKind.DualShock4 && b == Btn.Mute) continue;
        list.Add(b);
      }
      return list;
    }

    /// <summary>
    /// The action id is compared trimmed and in lower case. An unknown id is shown as stored, and
    /// null is returned as null.
    /// </summary>
    static string Nice(string action) {
      switch ((action ?? "").Trim().ToLowerInvariant()) {
        case "jump": return "Jump";
        case "throw": return "Drop / throw";
        case "iteminteract": return "Use item";
        case "attack": return "Attack";
        case "switchhands": return "Switch hands";
        case "toggleinventory": return "Inventory wheel";
        case "craft": return "Crafting";
        case "woundview": return "Wound view";
        case "pause": return "Pause";
        case "ragdoll": return "Ragdoll";
        case "bark": return "Bark";
        case "expanddesc": return "Item details";
        case "altview": return "Alt view";
        case "favourite": return "Favourite item";
        case "customizeitem": return "Customize item";
        case "speed1": return "Normal speed";
        case "speed2": return "Fast speed";
        case "speed3": return "Super fast speed";
        case "speedcycle": return "Cycle speed";
        case "marksmanrack": return "Rack gun";
        case "marksmanunload": return "Unload gun";
        case "console": return "Console";
        case "leftclick": return "Left click";
        case "rightclick": return "Right click";
        case "middleclick": return "Middle click";
        case "precise": return "Slow cursor (hold)";
        case "none": return "Nothing";
        default: return action;
      }
    }

    /// <summary>
    /// Draws every row from the top, moving ry down. The rows drawn here must stay in step with
    /// SettingsHeight and with the 34-per-row sum in Panel.
    /// </summary>
    static void Settings(float width, PadKind shown, PadState st) {
      rw = width;
      ry = 4f;
      Header("General");
      Toggle("Controller support", Plugin.Enabled);
      Toggle("Controller banner (title screen, connect, disconnect)", Plugin.ShowMessages);
      Toggle("Pause the game if the controller disconnects", Plugin.PauseOnDisconnect);
      Toggle(shown == PadKind.Xbox ? "A selects in menus" : "Cross selects in menus", Plugin.MenuSelect);

      Header("Cursor");
      Slider("Stick cursor speed", Plugin.CursorSpeed, 0.2f, 5f, "0.00");
      Slider("Stick curve", Plugin.CursorCurve, 1f, 4f, "0.00");
      Slider("Slow cursor speed", Plugin.PreciseSpeed, 0.05f, 1f, "0.00");
      Toggle("Invert cursor up/down", Plugin.InvertLookY);

      Header("Sticks and triggers");
      Slider("Stick deadzone", Plugin.Deadzone, 0f, 0.6f, "0.00");
      Slider("Walk threshold", Plugin.MoveThreshold, 0.1f, 0.95f, "0.00");
      Slider("Trigger threshold", Plugin.TriggerThreshold, 0.05f, 0.95f, "0.00");

      Header("Touchpad (PlayStation)");
      Toggle("Touchpad moves the cursor", Plugin.TouchpadMouse);
      Slider("Touchpad speed", Plugin.TouchpadSpeed, 0.2f, 5f, "0.00");
      Toggle("Tap to click", Plugin.TapToClick);
      Toggle("Two-finger scroll", Plugin.TwoFingerScroll);
      Toggle("Invert scroll", Plugin.InvertScroll);

      Header("Lightbar and DualSense");
      Toggle("Lightbar shows health in a run", Plugin.HealthLightbar);
      Toggle("Lightbar shows character on menus", Plugin.CharacterLightbar);
      Toggle("Adaptive triggers (DualSense)", Plugin.AdaptiveTriggers);
      Toggle("Guns and power tools change R2 (DualSense)", Plugin.GunTriggers);
      Slider("Trigger strength", Plugin.TriggerStrength, 0.1f, 2f, "0.00");
      Toggle("Player lights show energy (DualSense)", Plugin.EnergyLights);

      Header("Rumble");
      Toggle("Rumble when hurt", Plugin.Rumble);
      Slider("Rumble strength", Plugin.RumbleStrength, 0f, 2f, "0.00");
      Toggle("Heartbeat while dying", Plugin.Heartbeat);
      Toggle("Health panel sounds from controller speaker (DualSense, USB)", Plugin.SpeakerAlert);
      Slider("Speaker volume", Plugin.SpeakerVolume, 0f, 1f, "0.00");
      Slider("Speaker delay (seconds)", Plugin.SpeakerDelay, 0f, 2f, "0.00");

      Header("Buttons  (click to change, right-click to go back)");
      // Each row is highlighted from Pressed on the live state, so the highlight follows the pad
      // as it is now.
      foreach (var b in Rows(shown)) {
        int i = (int)b;
        bool now = st != null && Pressed(st, b);
        Rect row = new Rect(6, ry, rw - 4, 32);
        if (now) Fill(row, new Color(Accent.r, Accent.g, Accent.b, 0.25f));
        GUI.Label(new Rect(14, ry, rw * 0.5f - 14, 32), BtnName(b, shown), label);
        Rect box = new Rect(rw * 0.5f, ry + 2, rw * 0.5f - 6, 28);
        var cfg = Plugin.Map[i];
        var ev = Event.current;
        // A right-click inside the box steps the action back. The raw event is consumed with Use
        // before the button is drawn, so the same click isn't also taken as a forward step.
        if (ev.type == EventType.MouseDown && ev.button == 1 && box.Contains(ev.mousePosition)) {
          cfg.Value = Step(cfg.Value, -1);
          ev.Use();
        }
        if (GUI.Button(box, Nice(cfg.Value), rowBtn)) cfg.Value = Step(cfg.Value, 1);
        ry += 34f;
      }
      ry += 8f;
      if (GUI.Button(new Rect(14, ry, 220, 30), "Reset buttons to default", rowBtn)) {
        // Each of the 20 map entries gets its default written back, cast from the boxed
        // DefaultValue.
        for (int i = 0; i < 20; i++) Plugin.Map[i].Value = (string)Plugin.Map[i].DefaultValue;
      }
    }

    /// <summary>
    /// Moves through Plugin.ActionList with wrap-around. A value that isn't in the list counts as
    /// the last entry, so a forward step reaches the first entry. Example with 5 actions at index 4
    /// and dir +1: (4+1+5) % 5 = 0. Adding list.Length keeps the index non-negative when stepping
    /// back from 0.
    /// </summary>
    static string Step(string cur, int dir) {
      var list = Plugin.ActionList;
      int idx = Array.IndexOf(list, (cur ?? "").Trim().ToLowerInvariant());
      if (idx < 0) idx = list.Length - 1;
      idx = (idx + dir + list.Length) % list.Length;
      return list[idx];
    }

    // Triggers light their row once pulled past the trigger threshold.
    static bool Pressed(PadState st, Btn b) {
      if (b == Btn.LT) return st.LT >= Plugin.TriggerThreshold.Value;
      if (b == Btn.RT) return st.RT >= Plugin.TriggerThreshold.Value;
      // Both touch rows read the same Touch bit and split it by finger count. With T0 and T1 both
      // down it counts only as the two-finger press, and otherwise only as the plain press.
      if (b == Btn.Touch) return st.Down[(int)Btn.Touch] && !(st.T0 && st.T1);
      if (b == Btn.Touch2) return st.Down[(int)Btn.Touch] && st.T0 && st.T1;
      return st.Down[(int)b];
    }

    // --- pad drawing ---
    // Laid out on a 52x43 grid; C() maps grid points to the screen.

    static float ox, oy, sc;
    /// <summary>
    /// Set by DrawPad for the current frame and read by Face, Stick and Dpad: idle colours
    /// unpressed parts, and back fills the disc behind each face button.
    /// </summary>
    static Color idle, back;

    /// <summary>
    /// Grid points are shifted by 6 before scaling, and the rect is centred on the point. Example
    /// with sc 6.5: C(32, 20, 3.8) is centred at ox+169, oy+91 and is 24.7 wide.
    /// </summary>
    static Rect C(float cx, float cy, float w, float h) {
      return new Rect(ox + (cx - 6f) * sc - w * sc * 0.5f, oy + (cy - 6f) * sc - h * sc * 0.5f, w * sc, h * sc);
    }

    static Rect C(float cx, float cy, float size) { return C(cx, cy, size, size); }

    static void Img(Rect r, string name, Color c) {
      // A null lookup draws nothing, so missing art just leaves that part of the pad blank.
      var t = Art.Img(name);
      if (t != null) Tex(r, t, c);
    }

    static void DrawPad(Rect area, PadKind k, PadState st) {
      // Fits the 52x43 grid into the area without stretching and centres it. For Panel's 540x338
      // area, sc = min(10.38, 7.86) = 7.86, the grid is about 408.8 wide, and ox = area.x + 65.6.
      sc = Mathf.Min(area.width / 52f, area.height / 43f);
      ox = area.x + (area.width - 52f * sc) * 0.5f;
      oy = area.y + (area.height - 43f * sc) * 0.5f;
      bool on = st != null;
      bool ds = k == PadKind.DualSense;
      Color body = ds ? new Color(0.9f, 0.9f, 0.92f) : k == PadKind.Xbox ? new Color(0.24f, 0.24f, 0.27f) : new Color(0.2f, 0.21f, 0.25f);
      idle = ds ? new Color(0.24f, 0.24f, 0.28f) : new Color(0.78f, 0.78f, 0.82f);
      // Face buttons sit on a disc of the body colour.
      back = body;
      // With no pad connected, body and idle are faded to 35% alpha. back was copied before this,
      // so the discs behind face buttons stay opaque.
      if (!on) { body.a = 0.35f; idle.a = 0.35f; }
      Color ex = new Color(0.75f, 0.75f, 0.8f, on ? 1f : 0.35f);
      bool xbox = k == PadKind.Xbox;
      // Triggers and bumpers are drawn before the body picture, so the body covers them wherever
      // they overlap.
      TriggerIcon(12f, xbox ? "xb_lt" : "ps_l2", on ? st.LT : 0f, ex);
      TriggerIcon(52f, xbox ? "xb_rt" : "ps_r2", on ? st.RT : 0f, ex);
      Img(C(19.6f, 10.8f, 6.5f), xbox ? "xb_lb" : "ps_l1", on && st.Down[(int)Btn.LB] ? Accent : ex);
      Img(C(44.4f, 10.8f, 6.5f), xbox ? "xb_rb" : "ps_r1", on && st.Down[(int)Btn.RB] ? Accent : ex);
      // Body picture for the pad kind.
      if (xbox) Img(new Rect(ox + 1.4667001f * sc, oy + 8.5f * sc, 49.1f * sc, 34f * sc), "body_xbox", body);
      else if (k == PadKind.DualShock4) Img(new Rect(ox + 1.3499999f * sc, oy + 9.4667f * sc, 49.3f * sc, 31.15f * sc), "body_ps4", body);
      else Img(new Rect(ox + 1.3667002f * sc, oy + 9.55f * sc, 49.3f * sc, 32.95f * sc), "body_ps5", body);
      // DrawXbox is used only for PadKind.Xbox; every other kind goes to DrawPs.
      if (xbox) { DrawXbox(st); return; }
      DrawPs(k, st);
    }

    /// <summary>
    /// Returns false for a null state, so drawing code can pass a missing pad without checks.
    /// </summary>
    static bool D(PadState st, Btn b) { return st != null && st.Down[(int)b]; }

    // Trigger icons tint towards the accent with the pull, and a bar below fills up with it.
    static void TriggerIcon(float cx, string name, float v, Color outside) {
      // The tint reaches the full accent at two-thirds pull, because v*1.5 is clamped to 1.
      Img(C(cx, 10.5f, 7f), name, Color.Lerp(outside, Accent, Mathf.Clamp01(v * 1.5f)));
      Rect bar = C(cx, 14.6f, 5.6f, 0.7f);
      Tex(bar, Art.Pill, new Color(0.15f, 0.15f, 0.18f, outside.a));
      // Pulls of 0.02 or less draw no fill. Otherwise the fill is at least as wide as the bar is
      // tall, so a light pull still shows a round end.
      if (v > 0.02f) Tex(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * Mathf.Clamp01(v)), bar.height), Art.Pill, Accent);
    }

    // A face button: the plain icon while idle, the coloured one while pressed.
    static void Face(float cx, float cy, float size, string plain, string color, bool down) {
      // The backing disc is 72% of the button size and sits under the icon.
      Tex(C(cx, cy, size * 0.72f), Art.Disc, back);
      if (down) Img(C(cx, cy, size), color, Color.white);
      else Img(C(cx, cy, size), plain, idle);
    }

    // A stick: a dark well with the cap on top, which slides with x/y and lights when clicked.
    static void Stick(float cx, float cy, float size, string name, float x, float y, bool click) {
      Tex(C(cx, cy, size * 0.62f), Art.Disc, new Color(0.08f, 0.08f, 0.1f, idle.a));
      // A full deflection moves the cap 1.3 grid units, and y is subtracted so that positive y
      // moves the cap up the screen.
      Img(C(cx + x * 1.3f, cy - y * 1.3f, size), name, click ? Accent : idle);
    }

    // A d-pad: the plain icon, plus the lit image of each direction that is down.
    static void Dpad(float cx, float cy, float size, string prefix, PadState st) {
      // Each pressed direction's lit image is drawn over the base, so a diagonal lights two
      // directions at once.
      Img(C(cx, cy, size), prefix, idle);
      if (st == null) return;
      if (D(st, Btn.DUp)) Img(C(cx, cy, size), prefix + "_up", Accent);
      if (D(st, Btn.DDown)) Img(C(cx, cy, size), prefix + "_down", Accent);
      if (D(st, Btn.DLeft)) Img(C(cx, cy, size), prefix + "_left", Accent);
      if (D(st, Btn.DRight)) Img(C(cx, cy, size), prefix + "_right", Accent);
    }

    static void DrawPs(PadKind k, PadState st) {
      // Only PadKind.DualSense gets the DualSense layout; every other kind reaching this method
      // gets the DualShock 4 positions.
      bool five = k == PadKind.DualSense;
      bool live = st != null;
      // The lightbar shapes use Runner.ShownLight while a pad is connected and a faded grey
      // otherwise.
      Color lit = live ? Runner.ShownLight : new Color(0.3f, 0.3f, 0.3f, 0.35f);
      // Touchpad size and place differ between DualSense and DualShock 4.
      float tx = 32f, ty = five ? 22.5f : 23f, tw = five ? 15.1f : 12f, th = five ? 9f : 8f;
      Rect pad = C(tx, ty, tw, th);
      Tex(pad, Art.RoundRect, D(st, Btn.Touch) ? new Color(0.25f, 0.32f, 0.4f) : new Color(0.07f, 0.07f, 0.09f, live ? 1f : 0.35f));
      if (five) {
        Tex(C(23.75f, 22.5f, 0.55f, 7.4f), Art.Pill, lit);
        Tex(C(40.25f, 22.5f, 0.55f, 7.4f), Art.Pill, lit);
        var fb = live ? Runner.LiveFb : null;
        byte pl = fb != null ? fb.Leds : (byte)0;
        for (int i = 0; i < 5; i++) {
          // Bit i of Leds lights the dot at grid x 30+i, so Leds 0b00101 lights the first and
          // third of the five dots.
          Tex(C(30f + i, 27.75f, 0.45f), Art.Disc, (pl & (1 << i)) != 0 ? Color.white : new Color(0.55f, 0.55f, 0.58f, idle.a));
        }
        Img(C(32f, 29.4f, 3.2f), "ps5_mute", D(st, Btn.Mute) ? new Color(1f, 0.55f, 0.2f) : idle);
        Img(C(22.6f, 19.4f, 3.6f), "ps5_create", D(st, Btn.Back) ? Accent : idle);
        Img(C(41.4f, 19.4f, 3.6f), "ps5_options", D(st, Btn.Start) ? Accent : idle);
        Tex(C(32f, 32.4f, 1.9f), Art.Disc, D(st, Btn.PS) ? Accent : idle);
      } else {
        Tex(C(32f, 18.35f, 11f, 0.55f), Art.Pill, lit);
        Img(C(23.4f, 19.6f, 3.6f), "ps4_share", D(st, Btn.Back) ? Accent : idle);
        Img(C(40.6f, 19.6f, 3.6f), "ps4_options", D(st, Btn.Start) ? Accent : idle);
        Tex(C(32f, 30.2f, 1.9f), Art.Disc, D(st, Btn.PS) ? Accent : idle);
      }
      if (live && st.HasTouch) {
        // Touch points are mapped into the touchpad rect: X is divided by 1920 and Y by TouchH,
        // with TouchH held at 1 or more so the division is never by zero. A T0X of 960 lands on
        // the pad's horizontal centre. The first finger is drawn in the accent colour and the
        // second in pink.
        float tn = Mathf.Max(1, st.TouchH);
        if (st.T0) Tex(C(tx - tw * 0.5f + st.T0X / 1920f * tw, ty - th * 0.5f + st.T0Y / tn * th, 1.3f), Art.Disc, Accent);
        if (st.T1) Tex(C(tx - tw * 0.5f + st.T1X / 1920f * tw, ty - th * 0.5f + st.T1Y / tn * th, 1.3f), Art.Disc, new Color(1f, 0.6f, 0.85f));
      }
      Dpad(18f, 26f, 13f, "ps_dpad", st);
      Face(46.5f, 23.5f, 4.6f, "ps_triangle", "ps_triangle_c", D(st, Btn.Y));
      Face(49.5f, 26.5f, 4.6f, "ps_circle", "ps_circle_c", D(st, Btn.B));
      Face(46.5f, 29.5f, 4.6f, "ps_cross", "ps_cross_c", D(st, Btn.A));
      Face(43.5f, 26.5f, 4.6f, "ps_square", "ps_square_c", D(st, Btn.X));
      // The DualSense sticks sit one grid unit closer to the centre than the DualShock 4 sticks.
      float lx = five ? 25f : 24f, rx = five ? 39f : 40f;
      Stick(lx, 32f, 8.4f, "ps_stick_l", live ? st.LX : 0f, live ? st.LY : 0f, D(st, Btn.L3));
      Stick(rx, 32f, 8.4f, "ps_stick_r", live ? st.RX : 0f, live ? st.RY : 0f, D(st, Btn.R3));
    }

    static void DrawXbox(PadState st) {
      // Here live only sets the guide disc's alpha; the other parts are faded through the idle
      // colour set by DrawPad.
      bool live = st != null;
      // guide button disc, then view/menu, face buttons, d-pad and sticks
      Tex(C(32f, 20f, 3.8f), Art.Disc, new Color(0.85f, 0.85f, 0.88f, live ? 1f : 0.35f));
      Img(C(28.4f, 24.9f, 3.2f), "xb_view", D(st, Btn.Back) ? Accent : idle);
      Img(C(35.6f, 24.9f, 3.2f), "xb_menu", D(st, Btn.Start) ? Accent : idle);
      Face(43f, 21f, 5f, "xb_y", "xb_y_c", D(st, Btn.Y));
      Face(47f, 25f, 5f, "xb_b", "xb_b_c", D(st, Btn.B));
      Face(43f, 29f, 5f, "xb_a", "xb_a_c", D(st, Btn.A));
      Face(39f, 25f, 5f, "xb_x", "xb_x_c", D(st, Btn.X));
      Dpad(25.5f, 32.5f, 9.2f, "xb_dpad", st);
      Stick(20.5f, 23.5f, 9.6f, "xb_stick_l", live ? st.LX : 0f, live ? st.LY : 0f, D(st, Btn.L3));
      Stick(36f, 32f, 8.4f, "xb_stick_r", live ? st.RX : 0f, live ? st.RY : 0f, D(st, Btn.R3));
    }
  }
}
