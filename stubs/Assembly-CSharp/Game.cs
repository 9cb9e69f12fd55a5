// Stand-in for the game's own classes (Assembly-CSharp): only the members the plug-in uses, as plain
// fields, with behaviour only where the plug-in relies on it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;
    public static float uiScale = 1f;
    public Body body;
    public GameObject woundView, craftingPanel, tradeMenu, itemCustomizer;
    public AudioClip[] uiSounds;

    public static void PlayUISound(string name, float volume) { }
}

public class Limb
{
    public float skinHealth = 100f, muscleHealth = 100f;
}

public class Body : MonoBehaviour
{
    public bool alive = true, conscious = true, isDying, sleeping;
    public float energy = 100f, bloodVolume = 100f, consciousness = 100f, brainHealth = 100f;
    public float totalBleedSpeed, venomCurrent, venomFake, sicknessAmount, internalBleeding, septicShock, radiationSickness;
    public Limb[] limbs;
    public int handSlot;
    public float attackCooldown;
    public Item[] items = new Item[2];

    public Item GetItem(int slot) { return items[slot]; }
}

public class ItemBattery
{
    public bool hasCharge = true;
}

public class Item : MonoBehaviour
{
    public string id;
    public ItemBattery battery;
    public float condition = 100f;
}

public class GunScript : MonoBehaviour
{
    public enum FiringMode { Single, Automatic, Shotgun }
    public enum AmmoType { Bullet, Energy, Flame }
    public enum RoundInChamber { None, Live }

    public FiringMode firingMode;
    public AmmoType ammoType;
    public RoundInChamber roundInChamber;
    public float desiredGasTime = 0.1f;
    public bool safe, racked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire() { }
}

public class Setting
{
    public enum SettingCategory { Gameplay, Graphics, Audio, Controls }
}

public class SettingsMenu : MonoBehaviour
{
    public static SettingsMenu instance;
    public List<Button> buttons = new List<Button>();
    public RectTransform content;
    public Sprite buttonOpen, buttonClosed;
    public Setting.SettingCategory page;
    List<GameObject> spawnedSettings = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { instance = this; }

    // Marks the page and spawns its rows in place of the last page's.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectTab(Setting.SettingCategory category)
    {
        page = category;
        foreach (var o in spawnedSettings) Destroy(o);
        spawnedSettings.Clear();
        var row = new GameObject(category + " setting", typeof(RectTransform));
        row.transform.SetParent(content, false);
        spawnedSettings.Add(row);
    }
}

public static class Sound
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Play(AudioClip clip, Vector2 position, bool spatial, bool randomPitch, Transform parent, float volume, float pitch, bool loop, bool ui) { }
}

public class TutorialHandler : MonoBehaviour
{
    public static TutorialHandler main;
    public GameObject courseSelectScreen;
    public int selectedCourse;

    public void ChangeSelectedCourse(int direction) { selectedCourse += direction; }
}

public static class PauseHandler
{
    public static bool paused;

    public static void TogglePause() { paused = !paused; }
}

public static class ScrollableText
{
    public static bool textExists;
}

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public static int characterSelected;
    public GameObject contentWarning;
    public List<Image> charImages = new List<Image>();
}

public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;
    public GameObject minigameScreen;
    public MonoBehaviour currentMinigame;
    public Vector2 handPos;
}

public class BandageMinigame : MonoBehaviour
{
    public float bandageAngle;

    public static Vector2 GetVectorFromAngle(float degrees)
    {
        float r = degrees * Mathf.PI / 180f;
        return new Vector2(Mathf.Cos(r), Mathf.Sin(r));
    }
}

// The game's key binds; actions it has no key for give KeyCode.None.
public static class KeyBinds
{
    static readonly Dictionary<string, KeyCode> binds = new Dictionary<string, KeyCode>
    {
        { "jump", KeyCode.Space }, { "attack", KeyCode.Mouse0 }, { "left", KeyCode.A }, { "right", KeyCode.D },
        { "up", KeyCode.W }, { "down", KeyCode.S }, { "pause", KeyCode.Escape },
        { "speed1", KeyCode.Alpha1 }, { "speed2", KeyCode.Alpha2 }, { "speed3", KeyCode.Alpha3 },
        { "throw", KeyCode.Q }, { "iteminteract", KeyCode.E }, { "switchhands", KeyCode.X },
        { "toggleinventory", KeyCode.Tab }, { "craft", KeyCode.C }, { "woundview", KeyCode.F },
        { "ragdoll", KeyCode.R }, { "bark", KeyCode.B }, { "expanddesc", KeyCode.LeftShift },
        { "altview", KeyCode.LeftControl }, { "favourite", KeyCode.Z }, { "customizeitem", KeyCode.V },
        { "marksmanrack", KeyCode.T }, { "marksmanunload", KeyCode.G }, { "console", KeyCode.BackQuote },
    };

    public static KeyCode GetBind(string action)
    {
        return binds.TryGetValue(action, out KeyCode k) ? k : KeyCode.None;
    }
}
