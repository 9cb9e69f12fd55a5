// The example: starts the plug-in in a small scene of the game with the pad stand-in playing a script,
// and prints the plug-in's log lines and each banner as it appears.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- KIND SCRIPT [LOG]   (KIND: dualsense, dualsense-edge, ds4, xbox, none)");
    return 1;
}
string script = Path.GetFullPath(args[1]);
string log = Path.GetFullPath(args.Length > 2 ? args[2] : "pad.log");
Host.Start(args[0], false, script, log, Path.GetFullPath(Path.Combine("BepInEx", "config")));

// A player in a run with a healthy body, and an event system.
Host.Player();
new GameObject("EventSystem").AddComponent<StandaloneInputModule>();

Host.Load();
var shown = new HashSet<string>();
Host.Run(Host.ScriptSeconds(script) + 2f, () =>
{
    var now = new HashSet<string>(Engine.Drawn.Select(d => d.Text));
    foreach (string t in now) if (!shown.Contains(t)) Console.WriteLine("banner: " + t);
    shown = now;
});
Console.WriteLine("pad log: " + log);
return 0;
