// The host's part, shared by the example and the tests: maps the Windows DLLs to the pad stand-in,
// loads the plug-in as BepInEx's loader does and runs the engine stand-in's frames in real time.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using ControllerSupport;
using HarmonyLib;
using UnityEngine;

public static class Host
{
    const string Stub = "libwin32.so";
    static readonly string[] WindowsDlls = { "kernel32.dll", "hid.dll", "setupapi.dll", "user32.dll", "winmm.dll", "xinput1_4.dll" };
    static bool mapped;

    [DllImport(Stub)] static extern void PadStub_Configure(string kind, int bluetooth, string scriptPath, string logPath);
    [DllImport(Stub)] static extern void PadStub_Cursor(out int x, out int y);

    // Plugs in a new pad (kind, script and log as the pad stand-in takes them), clears the engine's
    // scene and hands the plug-in its config folder. Build the game's scene after this, then Load.
    public static void Start(string kind, bool bluetooth, string script, string log, string configDir)
    {
        if (!mapped)
        {
            string lib = Path.Combine(AppContext.BaseDirectory, Stub);
            NativeLibrary.SetDllImportResolver(typeof(Plugin).Assembly, (name, asm, path) =>
                Array.IndexOf(WindowsDlls, name.ToLowerInvariant()) >= 0 ? NativeLibrary.Load(lib) : IntPtr.Zero);
            mapped = true;
        }
        Engine.Reset();
        new Harmony("controllersupport").UnpatchAll("controllersupport");
        PadStub_Configure(kind, bluetooth ? 1 : 0, script, log);
        BepInEx.Paths.ConfigPath = configDir;
    }

    // Adds the plug-in to the loader's object, as BepInEx does.
    public static Plugin Load()
    {
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // One frame, with the stand-in's cursor mirrored into Input.mousePosition (window coordinates, y up).
    public static void Frame()
    {
        PadStub_Cursor(out int x, out int y);
        Input.mousePosition = new Vector3(x - 100, Screen.height - (y - 50), 0);
        Engine.Frame();
    }

    // Runs frames at about 60 a second for the given real time.
    public static void Run(float seconds, Action each = null)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            Frame();
            each?.Invoke();
            Thread.Sleep(16);
        }
    }

    // How long a pad script runs: the sum of its steps' milliseconds.
    public static float ScriptSeconds(string script)
    {
        int ms = 0;
        foreach (string line in File.ReadAllLines(script))
        {
            string[] f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith("#")) continue;
            ms += int.Parse(f[0] == "gone" || f[0] == "stall" ? f[1] : f[0]);
        }
        return ms / 1000f;
    }

    // A healthy player in a run, as the game has it; the body is returned for the caller to change.
    public static Body Player()
    {
        var go = new GameObject("Player");
        var cam = go.AddComponent<PlayerCamera>();
        cam.body = go.AddComponent<Body>();
        cam.body.limbs = Enumerable.Range(0, 4).Select(i => new Limb()).ToArray();
        cam.woundView = new GameObject("WoundView");
        cam.woundView.SetActive(false);
        PlayerCamera.main = cam;
        return cam.body;
    }
}
