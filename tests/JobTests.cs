using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ControllerSupport.Tests
{
    public class JobTests
    {
        [Fact]
        public void LoadBindsSettingsHooksAndStartsTheRunner()
        {
            using var rig = new Rig("none", new string[0]);
            rig.Run(0.1f);
            Assert.Contains("[Info   :Controller Support] Applied 4 of 4 game hooks.", rig.Output);
            string cfg = File.ReadAllText(rig.ConfigFile);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("SpeakerVolume = 0.8", cfg);
            Assert.Contains("Touch2 = rightclick", cfg);
            var runner = Object.FindObjectOfType<Runner>();
            Assert.True(runner);
            Assert.Equal("Controller Support", runner.gameObject.name);
            // The hooks run: a gun shot is stamped for the runner.
            var gun = new GameObject("Gun").AddComponent<GunScript>();
            gun.Fire();
            Assert.Same(gun, Runner.ShotGun);
            // A setting changed through its entry is read back from the file by a new ConfigFile.
            Plugin.CursorSpeed.Value = 2.5f;
            var again = new BepInEx.Configuration.ConfigFile(rig.ConfigFile, false);
            Assert.Equal(2.5f, again.Bind("Cursor", "CursorSpeed", 1f, "").Value);
        }
    }
}
