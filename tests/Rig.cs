using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControllerSupport.Tests
{
    // One test's world: a pad stand-in playing a script, the plug-in loaded by the host, the console captured.
    public sealed class Rig : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("cs-test").FullName;
        public string ConfigFile => Path.Combine(Dir, "controllersupport.cfg");
        readonly StringWriter console = new StringWriter();
        readonly TextWriter oldOut = System.Console.Out;

        // Plugs in the pad, lets scene build the game's objects, then loads the plug-in.
        public Rig(string kind, IEnumerable<string> script, bool bluetooth = false, Action scene = null, Action beforeLoad = null)
        {
            File.WriteAllLines(Path.Combine(Dir, "pad.txt"), script);
            System.Console.SetOut(console);
            Host.Start(kind, bluetooth, Path.Combine(Dir, "pad.txt"), Path.Combine(Dir, "pad.log"), Dir);
            PauseHandler.paused = false;
            scene?.Invoke();
            beforeLoad?.Invoke();
            Host.Load();
            Host.Frame(); // the runner's first frame resets its static pad state from earlier tests
        }

        public void Run(float seconds, Action each = null) => Host.Run(seconds, each);

        // Runs frames until the condition holds, failing after the timeout.
        public void Until(Func<bool> done, float timeout = 4f)
        {
            var end = DateTime.UtcNow.AddSeconds(timeout);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out; log:\n" + string.Join("\n", Log.TakeLast(20)) + "\nconsole:\n" + Output);
                Host.Run(0.016f);
            }
        }

        // The pad stand-in's log, without the leading milliseconds.
        public List<string> Log
        {
            get
            {
                using var f = new FileStream(Path.Combine(Dir, "pad.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return new StreamReader(f).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Substring(l.IndexOf(' ') + 1)).ToList();
            }
        }

        public List<byte[]> Outs => Log.Where(l => l.StartsWith("out ")).Select(l => Convert.FromHexString(l.Substring(4))).ToList();
        public string Output => console.ToString();
        public List<string> Texts => Engine.Drawn.Select(d => d.Text).ToList();

        public void Click(string text, int button = 0)
        {
            var d = Engine.Drawn.Last(x => x.Text == text);
            Engine.Click(d.Rect.center, button);
            Host.Run(0.05f);
        }

        public void Dispose()
        {
            Engine.Reset();
            System.Console.SetOut(oldOut);
        }

        // A DualSense USB input report line (report 01, 64 bytes): sticks centred, hat released,
        // no fingers, battery 85 %; edit changes bytes by their index in the report.
        public static string DS(int ms, Action<byte[]> edit = null)
        {
            var r = new byte[64];
            r[0] = 1; r[1] = r[2] = r[3] = r[4] = 0x80; r[8] = 0x08; r[33] = r[37] = 0x80; r[53] = 0x08;
            edit?.Invoke(r);
            return ms + " " + Convert.ToHexString(r);
        }
    }
}
