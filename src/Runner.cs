/*
 * Turns a gamepad into keyboard and mouse input for the game and drives the pad's light bar,
 * player lights, rumble, adaptive triggers and speaker from the character's condition. Each frame
 * Update finds a pad (HID first, then four XInput slots, each retried on its own timer) and polls
 * it into a PadState. It then builds a Feedback and sends it back with Apply. Only while the
 * window has focus are the buttons, sticks and touchpad mapped through Set, which reference-counts
 * keys in holds so that several slots bound to one key share a single press. Static fields publish
 * the live pad, feedback and gun-shot stamp to other parts of the plugin, and OnGUI draws the
 * connection banner and the bandage hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ControllerSupport {
    public class Runner : MonoBehaviour {
        /// <summary>
        /// Cleared and refilled on every poll; the same object is published as Live.
        /// </summary>
        readonly PadState state = new PadState();
        /// <summary>
        /// Rebuilt from scratch each frame by GameFeedback and then handed to pad.Apply.
        /// </summary>
        readonly Feedback fb = new Feedback();

        /// <summary>
        /// Last down state per slot: 0–19 are pad buttons and 20–25 are the extra stick, tap and
        /// wrap slots. Set compares against it so that only changes reach the key layer.
        /// </summary>
        readonly bool[] prev = new bool[26];
        /// <summary>
        /// The key resolved when each slot went down. The release frees this same key even if the
        /// mapping or menu state has changed in the meantime.
        /// </summary>
        readonly KeyCode[] heldWith = new KeyCode[26];
        /// <summary>
        /// Number of slots currently holding each key. The key goes down on 0→1 and up on 1→0. For
        /// example, with A and L2 both on leftclick, pressing both sends one down, releasing A only
        /// drops the count to 1, and releasing L2 sends the up.
        /// </summary>
        readonly Dictionary<KeyCode, int> holds = new Dictionary<KeyCode, int>();
        /// <summary>
        /// Per XInput slot, the unscaled time before which that slot is not probed again.
        /// </summary>
        readonly float[] probeAt = new float[4];
        /// <summary>
        /// XInput slot of the current pad, or -1 for a HID pad or no pad.
        /// </summary>
        int padIndex = -1;
        float hidProbeAt;

        IPad pad;
        /// <summary>
        /// Fractional pixels carried between MoveCursor calls so that slow motion is not lost to
        /// rounding.
        /// </summary>
        float accX, accY;
        /// <summary>
        /// The last known game window handle. It is kept when GetActiveWindow returns zero.
        /// </summary>
        nint hwnd = IntPtr.Zero;

        PadKind bannerKind;
        bool bannerBad;
        float bannerHold;
        PreRunScript lastTitle;
        float titleLookAt;

        // Live state for the rest of the plugin, written after every poll.
        internal static bool PadActive;
        internal static PadKind Kind = PadKind.None;
        /// <summary>
        /// Keeps the kind of the last pad after it disconnects. It starts as DualSense before any
        /// pad has been seen.
        /// </summary>
        internal static PadKind LastKind = PadKind.DualSense;
        internal static string PadName = "";
        internal static PadState Live = new PadState();
        internal static Feedback LiveFb = new Feedback();
        /// <summary>
        /// The smoothed light colour that Finish last sent to the pad.
        /// </summary>
        internal static Color ShownLight = new Color(1f, 0.5f, 0.12f);
        /// <summary>
        /// While unscaled time is below either of these, Tests overrides rumble or triggers with
        /// fixed values.
        /// </summary>
        internal static float TestRumbleUntil;
        internal static float TestTriggersUntil;
        /// <summary>
        /// Indexed by the selected character clamped to 0–2, both in play and by MenuCharacter on
        /// the new-run screen.
        /// </summary>
        static readonly Color[] CharColors = { new Color(1f, 0.45f, 0.08f), new Color(1f, 1f, 1f), new Color(0.78f, 0.52f, 0.86f) };
        // Gun fire time, stamped when the game fires a gun, and the gun the
        // stamp was made for.
        internal static float ShotAt = -10f;
        internal static GunScript ShotGun;
        /// <summary>
        /// GuardUI scans for input modules at most once per second.
        /// </summary>
        float uiCheckAt;
        /// <summary>
        /// Position in the speedcycle sequence (0, 1, 2) that Resolve uses to pick speed1–speed3.
        /// </summary>
        int cycleStep;
        /// <summary>
        /// Last raw touchpad-click state, so the click is acted on only at its edges.
        /// </summary>
        bool touchRawPrev;
        bool touching;
        int touchFingers;
        int touchMaxFingers;
        float touchStart, touchMoved;
        float scrollAcc;
        int lastTX, lastTY;
        /// <summary>
        /// Set when the touchpad was physically clicked during the current touch, which stops the
        /// lift from also producing a tap click.
        /// </summary>
        bool touchClicked;
        string bannerText = "";
        string bannerSub = "";
        /// <summary>
        /// Starts far in the past so that no banner shows before the first Show.
        /// </summary>
        float bannerAt = -100f;
        bool batteryShown;
        PreRunScript preRun;
        float preRunLookAt;
        /// <summary>
        /// Slot the current touchpad click was sent to, so its release goes to the same slot.
        /// </summary>
        int touchChosen = LeftClick;
        /// <summary>
        /// Unscaled time at which the synthetic tap click is released; -1 means none is pending.
        /// </summary>
        float tapUpAt = -1f;
        /// <summary>
        /// Limb health sum from the previous frame. -1 means there is no baseline yet, so the first
        /// frame never counts as a hit.
        /// </summary>
        float limbPrev = -1f;
        bool dLeftPrev, dRightPrev;
        Color light = new Color(1f, 0.5f, 0.12f);
        GUIStyle bannerStyle, bannerSubStyle;
        AudioSource alertSrc;
        internal static bool SpeakerOk;
        bool wrapGrab;
        Vector3 lastMouse;
        /// <summary>
        /// Used to decide whether the pad or the keyboard and mouse was used last. padCursorAt lets
        /// TrackInput ignore cursor motion the pad itself caused.
        /// </summary>
        float lastPadAt = -99f, lastKbmAt = -99f, padCursorAt = -99f;
        static bool Wrapping;
        TMPro.TextMeshProUGUI warnText;
        /// <summary>
        /// Original warning text. Every replacement is made from this copy, so the text is restored
        /// exactly when the pad goes away.
        /// </summary>
        string warnOrig;

        // Pad button slots.
        const int ButtonCount = 20, L2 = 6, R2 = 7, DpadLeft = 14, DpadRight = 15, TouchClick = 16, LeftClick = 16, RightClick = 17;
        // Extra slots for the stick directions, the tap click and the bandage grab.
        const int MoveL = 20, MoveR = 21, MoveU = 22, MoveD = 23, Tap = 24, Wrap = 25;
        float hitUntil, hitPower;

        void Update() {
            // When the plugin is switched off, the pad is dropped with an empty reason, so no
            // banner or pause follows.
            if (!Plugin.Enabled.Value) {
                if (pad != null) Drop("");
                return;
            }

            // These run even with no pad, so that detection, the title banner and the warning text
            // stay current.
            FindPad();
            TitleCheck();
            WarningPrompt();

            if (pad == null) { Kind = PadKind.None; return; }

            state.Clear();
            // A failed poll counts as a disconnect, and Drop releases every held key before
            // closing the pad.
            if (!pad.Poll(state)) { Drop(pad.Name + " disconnected"); return; }

            PadActive = true;
            Kind = pad.Kind;
            Runner.LastKind = Kind;
            PadName = pad.Name;
            // Live and LiveFb point at this frame's objects, so readers see values that the next
            // frame overwrites in place.
            Live = state;
            LiveFb = fb;
            TrackInput();
            // The battery is logged once per connection; batteryShown is reset in Use.
            if (!batteryShown && state.Battery >= 0) {
                batteryShown = true;
                Plugin.Log.LogInfo(pad.Name + " battery about " + state.Battery + "%.");
            }
            // Feedback is built and applied before the focus check, so lights and rumble keep
            // working while the game is unfocused.
            GameFeedback();
            SpeakerSync();
            pad.Apply(fb);

            // Without focus no input is produced. Held keys are released and the cursor carry and
            // touch tracking are cleared, so nothing sticks or jumps back on return.
            if (!Application.isFocused) { ReleaseAll(); accX = accY = 0; touching = false; return; }

            // The active window is preferred. The process main window is only a fallback when no
            // handle has been known yet.
            IntPtr fg = Win.GetActiveWindow();
            if (fg != IntPtr.Zero) hwnd = fg;
            else if (hwnd == IntPtr.Zero) {
                try { hwnd = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
                catch (Exception) { }
            }

            // CourseNav reads the d-pad before the button loop, where ActionFor then maps d-pad
            // left and right to none on that screen.
            GuardUI();
            CourseNav();
            Sticks();
            Touchpad();

            for (int i = 0; i < ButtonCount; i++) {
                if (i == RightClick) continue;
                // The touchpad click picks its slot only at the press edge, based on fingers on
                // the pad at that moment: two or more go to RightClick, otherwise LeftClick.
                // touchClicked stops the following lift from adding a tap click.
                if (i == TouchClick) {
                    bool t = state.Down[i];
                    if (t != touchRawPrev) {
                        if (t) { touchChosen = touchFingers >= 2 ? RightClick : LeftClick; touchClicked = true; }
                        Set(touchChosen, t, Plugin.Map[touchChosen].Value);
                        touchRawPrev = t;
                    }
                    continue;
                }
                bool down = state.Down[i];
                // L2 and R2 count as pressed from their analog values against TriggerThreshold,
                // not from the digital bit.
                if (i == L2) down = state.LT >= Plugin.TriggerThreshold.Value;
                else if (i == R2) down = state.RT >= Plugin.TriggerThreshold.Value;
                Set(i, down, ActionFor(i));
            }

            // Releases the tap click 0.06 s after Touchpad pressed it.
            if (tapUpAt > 0 && Time.unscaledTime >= tapUpAt) { tapUpAt = -1; Set(Tap, false, "leftclick"); }
        }

        /// <summary>
        /// On a menu, A becomes a left click when MenuSelect is on. On course select, d-pad left
        /// and right send nothing because CourseNav already handles them.
        /// </summary>
        string ActionFor(int i) {
            if (i == (int)Btn.A && Plugin.MenuSelect.Value && InMenu()) return "leftclick";
            if ((i == DpadLeft || i == DpadRight) && CourseSelect() != null) return "none";
            return Plugin.Map[i].Value;
        }

        /// <summary>
        /// Returns the tutorial handler only while its course select screen is active. Any
        /// exception reads as not on that screen.
        /// </summary>
        static TutorialHandler CourseSelect() {
            try {
                TutorialHandler t = TutorialHandler.main;
                if (t != null && t.courseSelectScreen != null && t.courseSelectScreen.activeInHierarchy) return t;
            } catch (Exception) { }
            return null;
        }

        // On course select the d-pad switches courses.
        void CourseNav() {
            bool left = state.Down[DpadLeft], right = state.Down[DpadRight];
            // Only a fresh press of left or right changes course. If both are newly pressed on the
            // same frame, left wins with -1.
            TutorialHandler ts = (left && !dLeftPrev) || (right && !dRightPrev) ? CourseSelect() : null;
            if (ts != null) {
                try { ts.ChangeSelectedCourse(left && !dLeftPrev ? -1 : 1); } catch (Exception) { }
            }
            dLeftPrev = left; dRightPrev = right;
        }

        /// <summary>
        /// Any open settings, pause, text popup, course select, crafting, trade or customizer panel
        /// counts as a menu. A missing camera or body, and any exception, also count as a menu.
        /// </summary>
        internal static bool InMenu() {
            try {
                if (SettingsMenu.instance != null) return true;
                if (PauseHandler.paused) return true;
                if (PlayerCamera.main == null || PlayerCamera.main.body == null) return true;
                if (ScrollableText.textExists) return true;
                if (CourseSelect() != null) return true;
                PlayerCamera cam = PlayerCamera.main;
                if (cam.craftingPanel != null && cam.craftingPanel.activeInHierarchy) return true;
                if (cam.tradeMenu != null && cam.tradeMenu.activeInHierarchy) return true;
                if (cam.itemCustomizer != null && cam.itemCustomizer.activeInHierarchy) return true;
            } catch (Exception) { return true; }
            return false;
        }

        void FindPad() {
            // Runs only while no pad is held.
            if (pad != null) return;
            PadActive = false;

            float now = Time.unscaledTime;
            // HID pads are tried first, at most every 2 s.
            if (now >= hidProbeAt) {
                hidProbeAt = now + 2f;
                IPad found = HidPad.Open();
                if (found != null) { Use(found, -1); return; }
            }

            // Each XInput slot has its own timer. The first slot that answers is used at once; a
            // slot that doesn't answer waits 2 s.
            for (int i = 0; i < 4; i++) {
                if (now < probeAt[i]) continue;
                XInput.State xs;
                if (XInput.Get(i, out xs)) {
                    Use(new XboxPad(i), i);
                    return;
                }
                probeAt[i] = now + 2f;
            }
        }

        /// <summary>
        /// Resets per-connection state, so the battery is logged again and the first hit check has
        /// no old baseline.
        /// </summary>
        void Use(IPad p, int index) {
            pad = p;
            padIndex = index;
            batteryShown = false;
            limbPrev = -1f;
            Show(p.Name + " connected", "", p.Kind, false, 2.5f);
            Plugin.Log.LogInfo("Using " + p.Name + (index >= 0 ? " in slot " + (index + 1) : "") + ".");
        }

        // A shot from the game, called by the patch that plays it.
        internal static void GameSound(AudioClip clip, float volume) {
            // SpeakerOk is set by SpeakerSync on the previous frame, so this plays only on a
            // DualSense with the speaker alert on and a wound view present.
            if (clip == null || !Runner.SpeakerOk) return;
            PlayerCamera cam = PlayerCamera.main;
            if (cam == null || cam.woundView == null) return;
            // The fourth UI sound always counts as the alarm. The third counts only while the
            // wound view is up.
            bool alarm = cam.uiSounds != null && cam.uiSounds.Length > 3 && clip == cam.uiSounds[3];
            // The injury alert: the UI sounds' third entry and the heartbeat,
            // while the damage view is up.
            if (!alarm && cam.uiSounds != null && cam.uiSounds.Length > 2 && clip == cam.uiSounds[2] && cam.woundView.activeInHierarchy) alarm = true;
            // The heartbeat is recognised by clip name prefix, again only while the wound view is
            // up.
            bool heart = clip.name.StartsWith("heartthump", StringComparison.OrdinalIgnoreCase) && cam.woundView.activeInHierarchy;
            if (alarm || heart) PadSpeaker.Shot(clip, Mathf.Clamp01(volume * Plugin.SpeakerVolume.Value));
        }

        /// <summary>
        /// The looping alert follows the AudioSource on the wound view object. That source is
        /// cached and looked up again only when the wound view object changes.
        /// </summary>
        void SpeakerSync() {
            // The controller's speaker mirrors the game's low health alert.
            AudioSource want = null;
            bool woundView = false;
            SpeakerOk = false;
            try {
                if (Runner.Kind == PadKind.DualSense && Plugin.SpeakerAlert.Value && PlayerCamera.main != null && PlayerCamera.main.woundView != null) {
                    SpeakerOk = true;
                    woundView = PlayerCamera.main.woundView.activeInHierarchy;
                    if (alertSrc == null || alertSrc.gameObject != PlayerCamera.main.woundView)
                        alertSrc = PlayerCamera.main.woundView.GetComponent<AudioSource>();
                    want = alertSrc;
                }
            } catch (Exception) { want = null; }

            // A paused AudioListener counts as not playing, so the pad goes quiet together with
            // the game.
            bool playing = want != null && want.isPlaying && want.clip != null && !AudioListener.pause;
            float vol = playing ? Mathf.Clamp01(want.volume * Plugin.SpeakerVolume.Value) : 0f;
            PadSpeaker.Delay = Plugin.SpeakerDelay.Value;

            // Keep the speaker ready while it may play; otherwise stop
            // everything on it.
            if (SpeakerOk) PadSpeaker.Ensure(); else PadSpeaker.StopAll();

            // The loop starts at the source's current timeSamples so that it runs in step with the
            // game's sound. After that, only its volume follows the source until the source stops.
            if (playing && !PadSpeaker.LoopPlaying) PadSpeaker.StartLoop(want.clip, want.timeSamples, vol);
            else if (!playing && PadSpeaker.LoopPlaying) PadSpeaker.StopLoop();
            else if (playing) PadSpeaker.LoopVolume(vol);

            // The speaker flag is sent while the speaker is open or the wound view is up with the
            // alert allowed.
            fb.Speaker = PadSpeaker.Open || (woundView && SpeakerOk);
        }

        void Drop(string why) {
            SpeakerOk = false;
            PadSpeaker.StopAll();
            // Keys are released before the pad is closed, so nothing stays held down.
            ReleaseAll();
            if (pad != null) {
                try { pad.Close(); } catch (Exception) { }
                // The banner and the pause happen only when a reason is given. The longer 6 s
                // banner is shown when the game was paused.
                if (why.Length > 0) {
                    bool paused = ForcePause();
                    Show(why, paused ? "Game paused. Reconnect it, or press Esc to keep playing." : "", pad.Kind, true, paused ? 6f : 4f);
                    Plugin.Log.LogInfo(why + (paused ? ", paused the game." : "."));
                }
            }
            // After a drop, the slot and HID are probed again after 1 s instead of the usual 2 s.
            if (padIndex >= 0) probeAt[padIndex] = Time.unscaledTime + 1f;
            hidProbeAt = Time.unscaledTime + 1f;
            pad = null;
            padIndex = -1;
            PadActive = false;
            Kind = PadKind.None;
            touching = false;
        }

        /// <summary>
        /// Stamps lastPadAt when any pad input is beyond rest. The touchpad, buttons and sticks
        /// past the deadzone count, as do triggers above 0.2.
        /// </summary>
        void TrackInput() {
            float now = Time.unscaledTime;
            bool padUsed = state.T0 || state.T1;
            for (int i = 0; i < ButtonCount && !padUsed; i++) padUsed = state.Down[i];
            float dz = Plugin.Deadzone.Value;
            if (!padUsed) padUsed = Mathf.Abs(state.LX) > dz || Mathf.Abs(state.LY) > dz || Mathf.Abs(state.RX) > dz || Mathf.Abs(state.RY) > dz ||
                                    state.LT > 0.2f || state.RT > 0.2f;
            if (padUsed) lastPadAt = now;

            Vector3 mouse = Input.mousePosition;
            Vector3 diff = mouse - lastMouse;
            // Mouse motion over 2 pixels (squared length 4) counts as mouse use, unless the pad
            // moved the cursor within the last 0.2 s.
            if (diff.sqrMagnitude > 4f && now - padCursorAt > 0.2f) lastKbmAt = now;
            lastMouse = mouse;
            // A key press counts as keyboard use only while the pad holds no keys and has been
            // idle for 0.3 s, so presses that arrive together with pad input are not taken as
            // keyboard use.
            if (Input.anyKeyDown && !padUsed && holds.Count == 0 && now - lastPadAt > 0.3f) lastKbmAt = now;
        }

        // The new-run warning names the mouse button; with a pad it names the
        // pad's button instead.
        void WarningPrompt() {
            try {
                PreRunScript pr = PreRunScript.instance;
                if (pr == null || pr.contentWarning == null || !pr.contentWarning.activeInHierarchy) return;
                // The text object that contains "LMB" is searched for again whenever the cached
                // one is gone.
                if (warnText == null || warnText.gameObject == null) {
                    warnText = null; warnOrig = null;
                    foreach (TMPro.TextMeshProUGUI t in pr.contentWarning.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)) {
                        if (t.text != null && t.text.Contains("LMB")) { warnText = t; warnOrig = t.text; break; }
                    }
                    if (warnText == null) return;
                }
                string want = warnOrig;
                // With a pad and MenuSelect on, "LMB" becomes "A" for Xbox and "Cross" otherwise.
                // In every other case the original text is put back.
                if (pad != null && Plugin.MenuSelect.Value) want = warnOrig.Replace("LMB", Kind == PadKind.Xbox ? "A" : "Cross");
                if (warnText.text != want) warnText.text = want;
            } catch (Exception) { }
        }

        static GUIStyle hintStyle;
        void DrawWrapHint() {
            // Shown only during the bandage minigame with a pad, and only if the pad was used more
            // recently than the keyboard or mouse.
            if (!Wrapping || !PadActive || lastKbmAt > lastPadAt) return;
            if (hintStyle == null) {
                hintStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                hintStyle.normal.textColor = Color.white;
            }
            // Sizes are scaled from a 1080-pixel-high layout, with the font never below 12.
            float k = Screen.height / 1080f;
            hintStyle.fontSize = Mathf.Max(12, Mathf.RoundToInt(26f * k));
            string text = wrapGrab ? "Keep rotating the stick to wrap the bandage" : "Rotate a stick to grab the roll and patch yourself up";
            Vector2 size = hintStyle.CalcSize(new GUIContent(text));
            Rect r = new Rect((Screen.width - size.x) * 0.5f - 24 * k, Screen.height * 0.84f, size.x + 48 * k, size.y + 18 * k);
            Color old = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.65f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
            GUI.Label(r, text, hintStyle);
        }

        // Steers the bandaging: pull the cursor onto the roll and spin the
        // stick to wind it around. Returns false when no bandage minigame is open.
        bool BandageStick() {
            MinigameBase mg = MinigameBase.main;
            BandageMinigame bm = null;
            try { if (mg != null && mg.minigameScreen != null) bm = mg.currentMinigame as BandageMinigame; }
            catch (Exception) { bm = null; }
            Wrapping = bm != null;
            if (bm == null) {
                if (wrapGrab) { wrapGrab = false; Set(Wrap, false, "attack"); }
                return false;
            }

            // The stick direction keys are released so that steering the bandage doesn't also move
            // the character.
            Set(MoveL, false, "left"); Set(MoveR, false, "right"); Set(MoveU, false, "up"); Set(MoveD, false, "down");

            float rx, ry, lx, ly;
            Dead(state.RX, state.RY, out rx, out ry);
            Dead(state.LX, state.LY, out lx, out ly);
            // Whichever stick is pushed further steers.
            Vector2 stick = (lx * lx + ly * ly) >= (rx * rx + ry * ry) ? new Vector2(lx, ly) : new Vector2(rx, ry);

            // Letting the stick go below half tilt drops the grab.
            if (stick.magnitude < 0.5f) { wrapGrab = false; Set(Wrap, false, "attack"); return true; }

            Vector2 dir = stick.normalized;
            float ui = 1f;
            try { ui = PlayerCamera.uiScale; } catch (Exception) { }
            // The cursor is placed 320 units, scaled by the game's UI scale, from the minigame
            // centre in the stick's direction.
            CursorToScreen((Vector2)mg.minigameScreen.transform.position + dir * 320f * ui);

            if (!wrapGrab) {
                // The grab starts when the hand points within about 21.6° of the bandage angle
                // (dot product over 0.93). It then holds until the stick is released or the
                // minigame closes.
                try { wrapGrab = Vector2.Dot(BandageMinigame.GetVectorFromAngle(bm.bandageAngle), mg.handPos.normalized) > 0.93f; }
                catch (Exception) { wrapGrab = false; }
            }
            Set(Wrap, wrapGrab, "attack");
            return true;
        }

        /// <summary>
        /// Converts a Unity screen point (origin at bottom left) to client pixels (origin at top
        /// left). The point is scaled when the client size differs from Screen and clamped inside
        /// the client. For example, with a 1920×1080 client and Screen, (960, 540) maps to origin +
        /// (960, 540).
        /// </summary>
        void CursorToScreen(Vector2 p) {
            Win.RECT rect;
            if (hwnd == IntPtr.Zero || !Win.GetClientRect(hwnd, out rect)) return;
            if (Screen.width <= 0 || Screen.height <= 0) return;
            Win.POINT org = new Win.POINT();
            Win.ClientToScreen(hwnd, ref org);
            int x = org.X + Mathf.Clamp(Mathf.RoundToInt(p.x * rect.R / Screen.width), 0, rect.R - 1);
            int y = org.Y + Mathf.Clamp(Mathf.RoundToInt((Screen.height - p.y) * rect.B / Screen.height), 0, rect.B - 1);
            Win.SetCursorPos(x, y);
            // The accumulated carry is cleared, since the cursor has been placed absolutely.
            accX = accY = 0f;
            padCursorAt = Time.unscaledTime;
        }

        void Sticks() {
            if (BandageStick()) return;
            float lx, ly;
            Dead(state.LX, state.LY, out lx, out ly);
            float mt = Plugin.MoveThreshold.Value;
            // Left stick directions are held as keys against MoveThreshold. Diagonals can hold two
            // keys at once.
            Set(MoveL, lx <= -mt, "left");
            Set(MoveR, lx >= mt, "right");
            Set(MoveU, ly >= mt, "up");
            Set(MoveD, ly <= -mt, "down");

            float rx, ry;
            Dead(state.RX, state.RY, out rx, out ry);
            float mag = Mathf.Sqrt(rx * rx + ry * ry);
            if (mag <= 0f) return;

            // Dividing by mag turns rx, ry into a unit direction scaled by mag^curve. For example,
            // with CursorSpeed 1, height 1080, curve 2 and mag 0.5, speed is 1080·0.25/0.5 = 540,
            // and rx = 0.5 moves 270 px/s.
            float speed = Plugin.CursorSpeed.Value * Screen.height * Mathf.Pow(Mathf.Min(mag, 1f), Plugin.CursorCurve.Value) / mag;
            if (Holding("precise")) speed *= Plugin.PreciseSpeed.Value;
            float dt = Time.unscaledDeltaTime;
            // Screen y grows downward, so stick y is negated unless InvertLookY is set.
            MoveCursor(rx * speed * dt, (Plugin.InvertLookY.Value ? ry : -ry) * speed * dt);
        }

        // Moves the cursor with the touchpad; two fingers scroll.
        void Touchpad() {
            if (!state.HasTouch || !Plugin.TouchpadMouse.Value) { touching = false; touchFingers = 0; return; }

            float now = Time.unscaledTime;
            int count = (state.T0 ? 1 : 0) + (state.T1 ? 1 : 0);
            if (count == 0) {
                // A tap click needs all of these: a single finger, no physical click, under 0.2 s
                // of contact, under 60 touch units of travel, and no tap already pending.
                if (touching && Plugin.TapToClick.Value && touchMaxFingers == 1 && !touchClicked &&
                    now - touchStart < 0.2f && touchMoved < 60f && tapUpAt < 0) {
                    Set(Tap, true, "leftclick"); tapUpAt = now + 0.06f;
                }
                touching = false; touchFingers = 0;
                return;
            }

            // x follows the first finger when it is present. With two fingers, y is their average,
            // which feeds scrolling.
            int x = state.T0 ? state.T0X : state.T1X;
            int y = state.T0 ? state.T0Y : state.T1Y;
            if (count == 2) y = (state.T0Y + state.T1Y) / 2;

            // The first frame of a touch only records a baseline, so the cursor doesn't jump to
            // the finger's absolute position.
            if (!touching) {
                touching = true; touchStart = now; touchMoved = 0; touchMaxFingers = count;
                touchClicked = state.Down[TouchClick];
                touchFingers = count;
                lastTX = x; lastTY = y; scrollAcc = 0;
                return;
            }
            if (count > touchMaxFingers) touchMaxFingers = count;
            // A change in finger count resets the baseline and the scroll carry, so adding or
            // lifting a finger causes no jump.
            if (count != touchFingers) {
                touchFingers = count;
                lastTX = x; lastTY = y; scrollAcc = 0;
                return;
            }

            int dx = x - lastTX, dy = y - lastTY;
            lastTX = x; lastTY = y;
            touchMoved += Mathf.Abs(dx) + Mathf.Abs(dy);

            if (count == 1) {
                // Touchpad speed is scaled by screen width relative to 1920.
                float pt = Plugin.TouchpadSpeed.Value * Screen.width / 1920f;
                if (Holding("precise")) pt *= Plugin.PreciseSpeed.Value;
                MoveCursor(dx * pt, dy * pt);
            } else if (Plugin.TwoFingerScroll.Value) {
                scrollAcc += Plugin.InvertScroll.Value ? -dy : dy;
                // Every 45 units of vertical travel is one wheel notch, and the remainder is kept.
                // For example, 100 units give 2 notches with 10 carried. The cast truncates toward
                // zero, so scrolling the other way works the same.
                int notches = (int)(scrollAcc / 45f);
                if (notches != 0) { scrollAcc -= notches * 45f; Win.Wheel(notches); }
            }
        }

        void MoveCursor(float dx, float dy) {
            accX += dx; accY += dy;
            // Only whole pixels are moved and the rest is carried. At 0.4 px per call, the cursor
            // moves 1 pixel on the third call and keeps 0.2.
            int ix = (int)accX, iy = (int)accY;
            if (ix == 0 && iy == 0) return;
            accX -= ix; accY -= iy;

            Win.POINT cur;
            if (!Win.GetCursorPos(out cur)) return;

            int nx = cur.X + ix, ny = cur.Y + iy;

            Win.RECT rect;
            // The new position is clamped to the game window's client area when the window is
            // known.
            if (hwnd != IntPtr.Zero && Win.GetClientRect(hwnd, out rect)) {
                Win.POINT org = new Win.POINT();
                Win.ClientToScreen(hwnd, ref org);
                nx = Mathf.Clamp(nx, org.X, org.X + rect.R - 1);
                ny = Mathf.Clamp(ny, org.Y, org.Y + rect.B - 1);
            }

            Win.SetCursorPos(nx, ny);
            padCursorAt = Time.unscaledTime;
        }

        /// <summary>
        /// A radial deadzone that rescales what is left to 0–1. With dz 0.2 and magnitude 0.6, the
        /// result has magnitude 0.4/0.8 = 0.5 in the same direction. The mag &lt;= 0 test guards
        /// the divide.
        /// </summary>
        void Dead(float x, float y, out float ox, out float oy) {
            float mag = Mathf.Sqrt(x * x + y * y);
            float dz = Plugin.Deadzone.Value;
            if (mag <= dz || mag <= 0f) { ox = oy = 0f; return; }
            float scale = Mathf.Min((mag - dz) / (1f - dz), 1f) / mag;
            ox = x * scale; oy = y * scale;
        }

        // The character the cursor is over on the new-run screen. Only reads
        // the images the game already has there.
        int MenuCharacter() {
            // The selected character is the fallback when the cursor is over no image.
            int sel = Mathf.Clamp(PreRunScript.characterSelected, 0, CharColors.Length - 1);
            // A missing PreRunScript is looked up at most once a second.
            if (Time.unscaledTime >= preRunLookAt) {
                preRunLookAt = Time.unscaledTime + 1f;
                if (preRun == null) preRun = UnityEngine.Object.FindObjectOfType<PreRunScript>();
            }
            if (preRun == null || preRun.charImages == null) return sel;
            Vector2 m = Input.mousePosition;
            for (int i = 0; i < preRun.charImages.Count && i < CharColors.Length; i++) {
                UnityEngine.UI.Image img = preRun.charImages[i];
                if (img == null || !img.gameObject.activeInHierarchy) continue;
                Canvas c = img.canvas;
                Camera cam = null;
                // Screen-space overlay canvases hit-test with a null camera; other canvases use
                // their root canvas's world camera.
                if (c != null) { c = c.rootCanvas; if (c.renderMode != RenderMode.ScreenSpaceOverlay) cam = c.worldCamera; }
                if (RectTransformUtility.RectangleContainsScreenPoint(img.rectTransform, m, cam)) return i;
            }
            return sel;
        }

        // ---- Controller feedback ----------------------------------------------------
        // Light bar, player lights, rumble and triggers from the character's condition.
        void GameFeedback() {
            // Outside play (no body), the light shows the hovered or selected character's colour,
            // or orange, with the middle player light.
            fb.Clear();
            Body body = null;
            try { if (PlayerCamera.main != null) body = PlayerCamera.main.body; } catch (Exception) { }
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;

            Color target;
            bool flash = false;
            if (body == null) {
                limbPrev = -1f;
                target = new Color(1f, 0.45f, 0.08f);
                if (Plugin.CharacterLightbar.Value) {
                    try { target = CharColors[MenuCharacter()]; } catch (Exception) { }
                }
                fb.Leds = 4;
                Tests(now); Finish(target, dt, false); return;
            }

            bool alive = true, conscious = true, dying = false, sleeping = false;
            float hp = 1f, en = 100f, limbSum = 0f;
            try {
                alive = body.alive;
                conscious = body.conscious;
                dying = body.isDying;
                sleeping = body.sleeping;
                en = body.energy;
                float limb = 1f;
                if (body.limbs != null && body.limbs.Length > 0) {
                    float sum = 0f;
                    foreach (Limb l in body.limbs) { if (l != null) sum += l.skinHealth + l.muscleHealth; }
                    limbSum = sum;
                    // Limb health is the summed skin and muscle health measured against 200 per
                    // limb.
                    limb = sum / (body.limbs.Length * 200f);
                }
                // hp is the weakest of blood, consciousness, brain and limb health, each as a
                // fraction.
                hp = Mathf.Min(Mathf.Min(body.bloodVolume / 100f, body.consciousness / 100f),
                               Mathf.Min(body.brainHealth / 100f, limb));
                hp = Mathf.Clamp01(hp);
            } catch (Exception) { }

            // When the character is dead, the light fades slowly to dark red at a quarter of the
            // usual rate, with no body rumble or triggers.
            if (!alive) {
                limbPrev = -1f; Tests(now);
                Finish(new Color(0.16f, 0f, 0f), dt * 0.25f, false);
                return;
            }

            if (Plugin.HealthLightbar.Value) {
                if (sleeping) {
                    target = new Color(0f, 0.05f, 0.25f);
                } else if (hp > 0.5f) {
                    // For example, hp 0.75 lies halfway between yellow and green, and hp 0.25
                    // halfway between red and yellow.
                    target = Color.Lerp(new Color(1f, 0.85f, 0f), new Color(0f, 1f, 0.2f), (hp - 0.5f) * 2f);
                } else {
                    target = Color.Lerp(new Color(1f, 0f, 0f), new Color(1f, 0.85f, 0f), hp * 2f);
                }

                // Effects only while awake. Two or more problems cycle the colours,
                // dying flashes red, bleeding pulses yellow and poison green.
                int bad = 0; bool bleeding = false, poison = false;
                if (!sleeping) {
                    try {
                        bleeding = body.totalBleedSpeed > 0.06f;
                        poison = body.venomCurrent + body.venomFake > 55f || body.sicknessAmount > 50f;
                        if (bleeding) bad++;
                        if (poison) bad++;
                        if (body.internalBleeding > 25f) bad++;
                        if (body.septicShock > 10f) bad++;
                        if (body.radiationSickness > 30f) bad++;
                    } catch (Exception) { }
                    // The hue makes a full turn every 2 s. flash makes Finish show effect colours
                    // at once instead of smoothing them away.
                    if (bad >= 2) { target = Color.HSVToRGB(Mathf.Repeat(now * 0.5f, 1f), 1f, 1f); flash = true; }
                    else if (dying) { target = Mathf.PingPong(Time.unscaledTime, 0.3f) > 0.15f ? new Color(1f, 0f, 0f) : new Color(0.07f, 0f, 0f); flash = true; }
                    else if (bleeding) {
                        // The bleeding pulse is a cosine with a 1.4 s period.
                        float a = 0.5f - 0.5f * Mathf.Cos(now * Mathf.PI * 2f / 1.4f);
                        target = Color.Lerp(new Color(0.12f, 0.09f, 0f), new Color(1f, 0.85f, 0f), a);
                        flash = true;
                    } else if (poison) {
                        // Poison rises and falls over a 2.4 s ping-pong, with a smoothed ramp
                        // around its middle.
                        float s = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Mathf.PingPong(now, 1.2f) - 0.35f) * 2f));
                        target = Color.Lerp(new Color(0f, 0.06f, 0.02f), new Color(0.1f, 1f, 0.2f), s);
                        flash = true;
                    }
                }
            } else {
                target = CharColors[Mathf.Clamp(PreRunScript.characterSelected, 0, CharColors.Length - 1)];
            }

            if (Plugin.EnergyLights.Value) {
                // One light per 20 energy, rounded up. The table lights that many bits; for
                // example, energy 45 gives 3 lights, which is bits 7. At one light or fewer the
                // lights blink every half second.
                int leds = Mathf.Clamp(Mathf.CeilToInt(en / 20f), 0, 5);
                byte[] bars = { 0, 1, 3, 7, 15, 31 };
                fb.Leds = bars[leds];
                if (leds <= 1 && Mathf.Repeat(now, 1f) < 0.5f) fb.Leds = 0;
            } else fb.Leds = 4;

            // A hit shows as a drop in limb health from one frame to the next;
            // healing goes the other way and is left out.
            if (limbPrev >= 0f && limbSum < limbPrev - 0.5f) {
                float dmg = limbPrev - limbSum;
                float p = Mathf.Clamp(dmg / 25f, 0.3f, 1f);
                hitPower = Mathf.Max(now < hitUntil ? hitPower : 0f, p);
                hitUntil = now + 0.18f + Mathf.Min(dmg / 60f, 0.35f);
            }
            limbPrev = limbSum;

            if (Plugin.Rumble.Value) {
                float k = Plugin.RumbleStrength.Value;
                if (now < hitUntil) { fb.Low = hitPower * k; fb.High = hitPower * 0.6f * k; }
                // While dying, the heartbeat adds a low rumble on the strong part of each beat.
                if (dying && Plugin.Heartbeat.Value && Beat(now) > 0.6f) fb.Low = Mathf.Max(fb.Low, 0.45f * k);
            }

            if (Plugin.AdaptiveTriggers.Value) {
                float s = Plugin.TriggerStrength.Value;
                // Unconscious or asleep, both triggers are locked.
                if (!conscious || sleeping) { Trig.Resist(fb.RightTrig, 0, (int)(255 * Mathf.Min(1f, s))); Trig.Resist(fb.LeftTrig, 0, (int)(255 * Mathf.Min(1f, s))); }
            }

            // Gun and tool effects are applied after the body effects and only while awake, so
            // they never fight the locked triggers.
            if (conscious && !sleeping) { GunFeel(body, now); ToolFeel(body); }

            // Tests run last so they override everything else.
            Tests(now);
            Finish(target, dt, flash);
        }

        // Called when the game fires a gun.
        internal static void GunFired(GunScript g) { ShotAt = Time.unscaledTime; ShotGun = g; }

        /// <summary>
        /// Returns the GunScript on the item in the hand slot, or null when the hand holds no gun
        /// or the lookup throws.
        /// </summary>
        static GunScript HeldGun(Body b) {
            try { Item it = b.GetItem(b.handSlot); return it != null ? it.GetComponent<GunScript>() : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Shotguns and flame guns are heavy and energy guns are mid; everything else is light. age
        /// counts only stamps made for this exact gun, so a shot from another gun is ignored.
        /// </summary>
        void GunFeel(Body b, float now) {
            GunScript g = HeldGun(b);
            if (g == null) return;
            bool full = g.firingMode == GunScript.FiringMode.Automatic;
            bool heavy = g.firingMode == GunScript.FiringMode.Shotgun || g.ammoType == GunScript.AmmoType.Flame;
            bool mid = g.ammoType == GunScript.AmmoType.Energy;
            float interval = Mathf.Max(0.05f, g.desiredGasTime);
            // How long a shot is felt, by kind; automatics stay under half their fire interval.
            float window = heavy ? 0.20f : mid ? 0.12f : 0.08f;
            // For example, an automatic with a 0.1 s interval is felt for at most 0.05 s per shot.
            if (full) window = Mathf.Min(window, interval * 0.5f);
            float age = Runner.ShotGun == g ? now - Runner.ShotAt : 99f;

            if (Plugin.Rumble.Value && age < window + 0.04f) {
                float k = Plugin.RumbleStrength.Value;
                float p = heavy ? 1f : mid ? 0.7f : 0.45f;
                fb.Low = Mathf.Max(fb.Low, p * k);
                fb.High = Mathf.Max(fb.High, p * 0.7f * k);
            }

            if (!Plugin.AdaptiveTriggers.Value || !Plugin.GunTriggers.Value) return;
            float t = Plugin.TriggerStrength.Value;
            if (g.safe) {
                Trig.Resist(fb.RightTrig, 0, (int)(255 * Mathf.Min(1f, t)));
                return;
            }
            // Right after a shot the trigger vibrates.
            if (age < window) {
                int vib = heavy ? 15 : mid ? 30 : 40;
                // An automatic vibrates at its fire rate, 1/interval clamped to 5–40; a 0.1 s
                // interval gives 10.
                if (full) vib = Mathf.RoundToInt(Mathf.Clamp(1f / interval, 5f, 40f));
                Trig.Vibrate(fb.RightTrig, vib, (int)((heavy || mid ? 255 : 210) * Mathf.Min(1f, t)), 0);
                return;
            }
            // Mid-burst on an automatic, the trigger keeps vibrating at the fire rate.
            if (full && age < interval * 2.5f && state.RT > 0.3f) {
                Trig.Vibrate(fb.RightTrig, Mathf.RoundToInt(Mathf.Clamp(1f / interval, 5f, 40f)), (int)(255 * Mathf.Min(1f, t)), 0);
                return;
            }
            // With no chamber round or while racked, the trigger gets only a light weapon effect.
            bool ready = g.roundInChamber != GunScript.RoundInChamber.None && !g.racked;
            if (!ready) { Trig.Weapon(fb.RightTrig, 40, 80, (int)(45 * t)); return; }
            // Ready to fire, by mode.
            if (heavy) { Trig.Weapon(fb.RightTrig, 70, 150, (int)(255 * t)); return; }
            if (full) { Trig.Weapon(fb.RightTrig, 40, 90, (int)(120 * t)); return; }
            if (mid) { Trig.Weapon(fb.RightTrig, 60, 130, (int)(210 * t)); return; }
            Trig.Weapon(fb.RightTrig, 50, 105, (int)(150 * t));
        }

        // Held power tools buzz while the right trigger runs them.
        void ToolFeel(Body b) {
            // Only the heavy drill, plasma cutter and mini laser drill give feedback.
            Item it;
            try { it = b.GetItem(b.handSlot); } catch (Exception) { return; }
            if (it == null || it.id == null) return;
            int kind = it.id == "heavydrill" ? 1 : it.id == "plasmacutter" ? 2 : it.id == "minilaserdrill" ? 3 : 0;
            if (kind == 0) return;
            bool running = false;
            try {
                // A tool with no battery counts as charged. It runs only with condition above
                // zero, the attack cooldown over -0.1, and the right trigger past its threshold.
                bool has = it.battery == null || it.battery.hasCharge;
                running = has && it.condition > 0f && b.attackCooldown > -0.1f && state.RT > Plugin.TriggerThreshold.Value;
            } catch (Exception) { running = false; }
            if (!running) return;
            float now = Time.unscaledTime;
            if (Plugin.Rumble.Value) {
                float k = Plugin.RumbleStrength.Value;
                // The heavy drill gets a low rumble that wobbles 0.3 ± 0.1; the other two only
                // buzz on the high motor.
                if (kind == 1) { fb.Low = Mathf.Max(fb.Low, (0.3f + 0.1f * Mathf.Sin(now * 40f)) * k); fb.High = Mathf.Max(fb.High, 0.15f * k); }
                else fb.High = Mathf.Max(fb.High, (kind == 2 ? 0.18f : 0.12f) * k);
            }
            if (!Plugin.AdaptiveTriggers.Value || !Plugin.GunTriggers.Value) return;
            float lvl = Mathf.Min(1f, Plugin.TriggerStrength.Value);
            if (kind == 1) Trig.Vibrate(fb.RightTrig, 22, (int)(255 * lvl), 0);
            else if (kind == 2) Trig.Vibrate(fb.RightTrig, 40, (int)(150 * lvl), 0);
            else Trig.Vibrate(fb.RightTrig, 32, (int)(190 * lvl), 0);
        }

        void Tests(float now) {
            if (now < TestRumbleUntil) { fb.Low = 0.8f; fb.High = 0.6f; }
            if (now < TestTriggersUntil) { Trig.Weapon(fb.RightTrig, 40, 100, 220); Trig.Resist(fb.LeftTrig, 20, 170); }
        }

        void Finish(Color target, float dt, bool snap) {
            // Without snap, the light moves a factor of dt·6 toward the target each frame, about a
            // tenth per frame at 60 fps.
            light = snap ? target : Color.Lerp(light, target, Mathf.Clamp01(dt * 6f));
            ShownLight = light;
            fb.R = (byte)(Mathf.Clamp01(light.r) * 255f);
            fb.G = (byte)(Mathf.Clamp01(light.g) * 255f);
            fb.B = (byte)(Mathf.Clamp01(light.b) * 255f);
        }

        // A stuttered pair of beats a second and a bit apart for the heart rate.
        static float Beat(float now) {
            // Each 1.1 s cycle has a full beat for its first 0.1 s and a 0.7 beat from 0.25 s to
            // 0.33 s.
            float t = Mathf.Repeat(now, 1.1f);
            if (t < 0.10f) return 1f;
            if (t > 0.25f && t < 0.33f) return 0.7f;
            return 0f;
        }

        /// <summary>
        /// True while any pad button mapped to this action is held. "precise" resolves to no key,
        /// yet it still marks its slot in prev, which is what this reads.
        /// </summary>
        bool Holding(string action) {
            for (int i = 0; i < ButtonCount; i++)
                if (prev[i] && string.Equals(Plugin.Map[i].Value.Trim(), action, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        void Set(int slot, bool down, string action) {
            // Repeated states do nothing, so Set can be called every frame with the current value.
            if (down == prev[slot]) return;
            prev[slot] = down;

            if (down) {
                KeyCode key = Resolve(action);
                heldWith[slot] = key;
                // An action with no key still marks the slot, but nothing is counted or sent.
                if (key == KeyCode.None) return;
                holds.TryGetValue(key, out int c);
                holds[key] = c + 1;
                if (c == 0) Win.Key(key, true);
            } else {
                KeyCode key = heldWith[slot];
                heldWith[slot] = KeyCode.None;
                if (key == KeyCode.None) return;
                holds.TryGetValue(key, out int c);
                if (c <= 1) { holds.Remove(key); Win.Key(key, false); }
                else holds[key] = c - 1;
            }
        }

        /// <summary>
        /// Called only when a slot goes down. Mouse buttons are fixed, and other actions go through
        /// the game's key binds.
        /// </summary>
        KeyCode Resolve(string action) {
            string a = (action ?? "").Trim().ToLowerInvariant();
            switch (a) {
                case "":
                case "none":
                case "precise": return KeyCode.None;
                case "leftclick": return KeyCode.Mouse0;
                case "rightclick": return KeyCode.Mouse1;
                case "middleclick": return KeyCode.Mouse2;
                case "speedcycle":
                    // From normal speed a press picks speed2. While the game runs fast, the steps
                    // go 1→2 (speed3) and then 2→0 (speed1).
                    cycleStep = Time.timeScale > 1.01f ? (cycleStep == 1 ? 2 : 0) : 1;
                    return Bind(cycleStep == 0 ? "speed1" : cycleStep == 1 ? "speed2" : "speed3");
                default: return Bind(a);
            }
        }

        /// <summary>
        /// Any exception from the bind lookup gives no key.
        /// </summary>
        static KeyCode Bind(string action) {
            try { return KeyBinds.GetBind(action); } catch (Exception) { return KeyCode.None; }
        }

        /// <summary>
        /// Sends an up for every held key and resets all slots. touchRawPrev and tapUpAt are
        /// cleared too, so the next touchpad click is a fresh edge and no tap release is left
        /// pending.
        /// </summary>
        void ReleaseAll() {
            foreach (KeyValuePair<KeyCode, int> h in holds) Win.Key(h.Key, false);
            holds.Clear();
            for (int i = 0; i < prev.Length; i++) { prev[i] = false; heldWith[i] = KeyCode.None; }
            touchRawPrev = false;
            tapUpAt = -1;
        }

        // Unity keeps a controller's stick and d-pad driving its own UI navigation on
        // top of everything else, and dpad-left/right moves sliders and dropdowns.
        void GuardUI() {
            // Each StandaloneInputModule gets a PadSafeInput as its inputOverride. An existing
            // component is reused, and modules already overridden are skipped.
            if (!Plugin.BlockUINavigation.Value || Time.unscaledTime < uiCheckAt) return;
            uiCheckAt = Time.unscaledTime + 1f;
            try {
                foreach (StandaloneInputModule m in UnityEngine.Object.FindObjectsOfType<StandaloneInputModule>()) {
                    if (m.inputOverride is PadSafeInput) continue;
                    PadSafeInput g = m.GetComponent<PadSafeInput>();
                    if (g == null) g = m.gameObject.AddComponent<PadSafeInput>();
                    m.inputOverride = g;
                }
            } catch (Exception) { }
        }

        // Pauses the game when the controller drops out during play, unless a
        // menu or a minigame is open or the game is paused already.
        static bool ForcePause() {
            // Returns whether the game is actually paused after the toggle. This picks the banner
            // text and its length in Drop.
            try {
                if (!Plugin.PauseOnDisconnect.Value || Runner.InMenu() || PauseHandler.paused) return false;
                if (MinigameBase.main != null && MinigameBase.main.currentMinigame != null) return false;
                PauseHandler.TogglePause();
                return PauseHandler.paused;
            } catch (Exception) { return false; }
        }

        // Announces a connection once the game's own title screen is up, so the
        // message is not wasted on Unity's loading screen.
        void TitleCheck() {
            // Looks for the title screen every 0.5 s. Each new PreRunScript instance triggers the
            // banner once and also refreshes the cached preRun.
            if (Time.unscaledTime < titleLookAt) return;
            titleLookAt = Time.unscaledTime + 0.5f;
            PreRunScript ts = UnityEngine.Object.FindObjectOfType<PreRunScript>();
            if (ts == null || ts == lastTitle) return;
            lastTitle = ts;
            preRun = ts;
            if (pad != null) Show(pad.Name + " connected", Live != null && Live.Battery >= 0 ? "Battery about " + Live.Battery + "%" : "", pad.Kind, false, 3f);
        }

        void Show(string text, string sub, PadKind kind, bool bad, float hold) {
            // With messages off, nothing is stored, so DrawBanner keeps showing nothing.
            if (!Plugin.ShowMessages.Value) return;
            bannerText = text; bannerSub = sub; bannerKind = kind; bannerBad = bad;
            bannerHold = hold; bannerAt = Time.unscaledTime;
        }

        void DrawBanner() {
            // The banner fades in over 0.25 s, holds, then fades out over 1 s. With a 2.5 s hold,
            // it is fully visible from 0.25 s to 2.5 s and gone at 3.5 s.
            float age = Time.unscaledTime - bannerAt, rise = 0.25f, fall = 1.0f;
            if (bannerText.Length == 0 || age > bannerHold + fall) return;
            float a = age < rise ? age / rise : age > bannerHold ? 1f - (age - bannerHold) / fall : 1f;
            a = Mathf.Clamp01(a);
            // Sizes are scaled from a 1080-pixel-high layout, but never below 0.6.
            float s = Mathf.Max(0.6f, Screen.height / 1080f);
            if (bannerStyle == null) {
                bannerStyle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
                bannerSubStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            }
            bannerStyle.fontSize = (int)(22 * s);
            bannerSubStyle.fontSize = (int)(15 * s);
            bool two = bannerSub.Length > 0;
            // The width is 120 scaled units for the icon and padding, plus the wider of the two
            // texts.
            float W = 120 * s + Mathf.Max(bannerStyle.CalcSize(new GUIContent(bannerText)).x, two ? bannerSubStyle.CalcSize(new GUIContent(bannerSub)).x : 0f);
            float H = (two ? 84f : 64f) * s;
            // The banner slides down 20 scaled pixels while it fades in.
            float lift = (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / rise))) * 20f * s;
            Rect r = new Rect((Screen.width - W) * 0.5f, 26f * s - lift, W, H);
            Color was = GUI.color;
            GUI.color = new Color(0.06f, 0.06f, 0.08f, 0.88f * a);
            GUI.DrawTexture(r, Art.Banner, ScaleMode.StretchToFill, true);
            Color accent = bannerBad ? new Color(1f, 0.42f, 0.4f) : new Color(0.45f, 0.85f, 1f);
            GUI.color = new Color(accent.r, accent.g, accent.b, a);
            GUI.DrawTexture(new Rect(r.x + 10 * s, r.y + H - 4 * s, W - 20 * s, 2 * s), Texture2D.whiteTexture);
            // Any kind other than Xbox or DualShock 4, including None, uses the PS5 icon.
            string artKey = bannerKind == PadKind.Xbox ? "ic_xbox" : bannerKind == PadKind.DualShock4 ? "ic_ps4" : "ic_ps5";
            Texture2D icon = Art.Img(artKey);
            if (icon != null) {
                GUI.color = new Color(bannerBad ? 1f : 0.92f, bannerBad ? 0.55f : 0.92f, bannerBad ? 0.55f : 0.95f, a);
                GUI.DrawTexture(new Rect(r.x + 22 * s, r.y + (H - 64 * s) * 0.5f, 64 * s, 64 * s), icon, ScaleMode.ScaleToFit, true);
            }
            GUI.color = new Color(1f, 1f, 1f, a);
            bannerStyle.normal.textColor = bannerBad ? new Color(1f, 0.75f, 0.73f) : Color.white;
            bannerSubStyle.normal.textColor = new Color(0.8f, 0.8f, 0.84f);
            float tx = r.x + 100 * s;
            if (two) {
                GUI.Label(new Rect(tx, r.y + 10 * s, W - 110 * s, 34 * s), bannerText, bannerStyle);
                GUI.Label(new Rect(tx, r.y + 44 * s, W - 110 * s, 26 * s), bannerSub, bannerSubStyle);
            } else {
                GUI.Label(new Rect(tx, r.y, W - 110 * s, H), bannerText, bannerStyle);
            }
            GUI.color = was;
        }

        void OnGUI() {
            // Errors from the tab drawing are handed to Fail, so the banner and hint still draw.
            try { ControllerTab.Draw(); } catch (Exception e) { ControllerTab.Fail(e); }
            GUI.depth = -1000;
            DrawWrapHint();
            DrawBanner();
        }

        /// <summary>
        /// Keys are released as soon as focus is lost, even before the next Update.
        /// </summary>
        void OnApplicationFocus(bool focus) { if (!focus) ReleaseAll(); }
        /// <summary>
        /// Releases keys, stops the speaker and closes the pad, with no banner or pause.
        /// </summary>
        void OnDisable() {
            SpeakerOk = false;
            PadSpeaker.StopAll();
            ReleaseAll();
            if (pad != null) { try { pad.Close(); } catch (Exception) { } pad = null; }
        }
    }
}
