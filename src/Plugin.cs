/*
 * Sets the mod up once, when the loader creates the plugin. Awake binds each setting to a static
 * config entry grouped by section, and binds one Buttons entry per controller slot with a default
 * action. It then applies the game hooks and starts a persistent Runner. The static entries stay
 * null until Awake has run, and the hooks and the runner are started only after every entry is
 * bound.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ControllerSupport {
    // The class the mod loader starts: binds the settings, adds the game hooks and starts the runner.
    [BepInPlugin("controllersupport", "Controller Support", "1.0.0")]
    public class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Set to the loader's logger at the start of Awake, before anything here logs, and null
        /// until then.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Each entry holds the value read from this plugin's config file, or the default given in
        /// Awake when the file has none; all of them are assigned only in Awake.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, ShowMessages, PauseOnDisconnect, MenuSelect, BlockUINavigation;
        internal static ConfigEntry<float> CursorSpeed, CursorCurve, PreciseSpeed;
        internal static ConfigEntry<bool> InvertLookY;
        internal static ConfigEntry<float> Deadzone, MoveThreshold, TriggerThreshold;
        internal static ConfigEntry<bool> TouchpadMouse, TapToClick, TwoFingerScroll, InvertScroll;
        internal static ConfigEntry<float> TouchpadSpeed;
        internal static ConfigEntry<bool> HealthLightbar, CharacterLightbar, EnergyLights;
        internal static ConfigEntry<bool> AdaptiveTriggers, GunTriggers;
        internal static ConfigEntry<float> TriggerStrength;
        internal static ConfigEntry<bool> Rumble, Heartbeat;
        internal static ConfigEntry<float> RumbleStrength;
        internal static ConfigEntry<bool> SpeakerAlert;
        internal static ConfigEntry<float> SpeakerVolume, SpeakerDelay;

        // One binding per Btn slot.
        internal static ConfigEntry<string>[] Map = new ConfigEntry<string>[20];

        // What a button can be set to, in the order the Controller tab steps through them; "none" stays last.
        internal static readonly string[] ActionList = {
            "jump", "throw", "iteminteract", "attack", "switchhands", "toggleinventory", "craft", "woundview",
            "pause", "ragdoll", "bark", "expanddesc", "altview", "favourite", "customizeitem", "speed1", "speed2",
            "speed3", "speedcycle", "marksmanrack", "marksmanunload", "console", "leftclick", "rightclick",
            "middleclick", "precise", "none"
        };

        /// <summary>
        /// Default action for each button slot, indexed like Map. Awake reads DefaultMap[i] for
        /// every i below Map.Length, so this array needs at least 20 entries or binding throws. Its
        /// values come from ActionList, and one action may sit on several slots, as rightclick does
        /// for slots 6 and 17.
        /// </summary>
        static readonly string[] DefaultMap = {
            "jump", "throw", "iteminteract", "switchhands", "toggleinventory", "craft", "rightclick", "attack",
            "woundview", "pause", "ragdoll", "precise", "speedcycle", "bark", "marksmanunload", "marksmanrack",
            "leftclick", "rightclick", "expanddesc", "none"
        };

        void Awake() {
            Log = Logger;

            // Bind gives the value already in the config file for that section and key, or else
            // the default passed here, and adds the entry to the file.
            Enabled = Config.Bind("General", "Enabled", true, "Turns controller support on or off.");
            ShowMessages = Config.Bind("General", "ShowMessages", true, "Shows a banner when a controller connects or disconnects.");
            PauseOnDisconnect = Config.Bind("General", "PauseOnDisconnect", true, "Pauses the game when the controller disconnects during play.");
            MenuSelect = Config.Bind("General", "MenuSelect", true, "Cross / A clicks in menus.");
            BlockUINavigation = Config.Bind("General", "BlockUINavigation", true, "Keeps Unity's UI navigation from also reacting to the controller.");

            CursorSpeed = Config.Bind("Cursor", "CursorSpeed", 1.0f, "Right stick cursor speed, in screen heights per second.");
            CursorCurve = Config.Bind("Cursor", "CursorCurve", 2.0f, "Right stick response curve exponent.");
            PreciseSpeed = Config.Bind("Cursor", "PreciseSpeed", 0.35f, "Cursor speed factor while the slow cursor button is held.");
            InvertLookY = Config.Bind("Cursor", "InvertLookY", false, "Inverts the cursor's up and down.");

            Deadzone = Config.Bind("Sticks", "Deadzone", 0.2f, "Radial stick deadzone.");
            MoveThreshold = Config.Bind("Sticks", "MoveThreshold", 0.5f, "Left stick travel that holds a walking key.");
            TriggerThreshold = Config.Bind("Sticks", "TriggerThreshold", 0.4f, "Trigger pull that counts as a press.");

            TouchpadMouse = Config.Bind("Touchpad", "TouchpadMouse", true, "The touchpad moves the cursor.");
            TouchpadSpeed = Config.Bind("Touchpad", "TouchpadSpeed", 1.0f, "Touchpad cursor speed.");
            TapToClick = Config.Bind("Touchpad", "TapToClick", true, "A light tap on the touchpad clicks.");
            TwoFingerScroll = Config.Bind("Touchpad", "TwoFingerScroll", true, "Two fingers sliding on the touchpad scroll.");
            InvertScroll = Config.Bind("Touchpad", "InvertScroll", false, "Inverts two-finger scrolling.");

            HealthLightbar = Config.Bind("Lightbar", "HealthLightbar", true, "The lightbar shows health in a run.");
            CharacterLightbar = Config.Bind("Lightbar", "CharacterLightbar", true, "The lightbar shows the character's colour on menus.");
            EnergyLights = Config.Bind("Lightbar", "EnergyLights", true, "The DualSense player lights show energy.");

            AdaptiveTriggers = Config.Bind("Triggers", "AdaptiveTriggers", true, "DualSense adaptive trigger effects.");
            GunTriggers = Config.Bind("Triggers", "GunTriggers", true, "Guns and power tools shape R2.");
            TriggerStrength = Config.Bind("Triggers", "TriggerStrength", 1.0f, "Strength of the trigger effects.");

            Rumble = Config.Bind("Rumble", "Rumble", true, "Rumble when hurt, shooting or using power tools.");
            RumbleStrength = Config.Bind("Rumble", "RumbleStrength", 1.0f, "Rumble strength.");
            Heartbeat = Config.Bind("Rumble", "Heartbeat", true, "Heartbeat rumble while dying.");

            SpeakerAlert = Config.Bind("Speaker", "SpeakerAlert", true, "Health panel sounds play from the DualSense speaker.");
            SpeakerVolume = Config.Bind("Speaker", "SpeakerVolume", 0.8f, "DualSense speaker volume.");
            SpeakerDelay = Config.Bind("Speaker", "SpeakerDelay", 0.0f, "Seconds the speaker waits to line up with the game's audio.");

            // The key is the Btn name for slot i, so slot 0 is stored under Btn 0's name with
            // default jump; a slot with no Btn name would be stored under its number, as enum
            // ToString gives.
            for (int i = 0; i < Map.Length; i++)
                Map[i] = Config.Bind("Buttons", ((Btn)i).ToString(), DefaultMap[i], "Action for " + (Btn)i + ".");

            // Patch returns how many hooks it applied; the count is only logged, and Awake goes on
            // to start the runner whatever it is.
            int n = ControllerTab.Patch(new Harmony("controllersupport"));
            Log.LogInfo("Applied " + n + " of 4 game hooks.");

            // The runner lives on its own object, kept across scene loads by DontDestroyOnLoad, so
            // it is created once here and not per scene.
            var go = new GameObject("Controller Support");
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
        }
    }
}
