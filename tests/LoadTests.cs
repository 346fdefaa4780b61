/*
 * Checks plugin loading. The in-process test counts the installed Harmony patches. The other tests
 * launch the test assembly as a separate dotnet process in a fresh folder and read its exit code,
 * its output and the config file it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Example;
using Xunit;

namespace BelteVo.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadInstallsEveryHook()
        {
            World.Load();
            // 47 patches must be installed in total, and the listed names are a subset that must
            // be among them.
            var patched = Host.PatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (string method in new[] { "Plugin.SpawnPlatformsFromMap", "PlayerPhysics.Move", "PlayerPhysics.AttachToGround", "PlayerPhysics.incrementTowards",
                "DetPhysics.Simulate", "DetPhysics.RaycastBeam", "MachoThrow2.SpawnBoulder", "MachoThrow2.Fire", "MeteorSmash.SpawnSmearEffect", "LuaMain.SetUpScriptFuncsons",
                "Updater.InitSeed", "SceneBounds.get_WaterHeight", "StickyRoundedRectangle.Awake", "DPhysicsRoundedRect.set_Scale", "Invisibility.SetAlphaBasedOnPlayerInvisibiltyTime" })
                Assert.Contains(method, patched);
            Assert.Equal(47, patched.Count);
        }

        /// <summary>Runs the start in a folder of its own, as a user would.</summary>
        private static (int code, string output, string folder) Start(string config, params string[] args)
        {
            // A unique temp folder keeps runs from sharing config files. The config file is named
            // after the plugin Guid under BepInEx/config, and an empty platform list serves as the
            // map argument.
            string folder = Path.Combine(Path.GetTempPath(), "beltevo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            if (config != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", MelvolinPlugin.Guid + ".cfg"), config);
            File.WriteAllText(Path.Combine(folder, "map.json"), "{\"platforms\":[]}");
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(typeof(Host).Assembly.Location);
            start.ArgumentList.Add("map.json");
            foreach (string a in args) start.ArgumentList.Add(a);
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, folder);
            }
        }

        [Fact]
        public void SettingsOutOfRangeAreClamped()
        {
            // TractionMultiplier 5 must be clamped down to 1 and CookAfterSeconds 0.1 raised to 1.
            // DragPerSecond, which is absent from the input, must be written with 0.75. Carriage
            // returns are stripped so the checks hold on any line ending.
            var run = Start("[Movement]\nTractionMultiplier = 5\n[Volcanic]\nCookAfterSeconds = 0.1\n");
            Assert.Equal(0, run.code);
            string written = File.ReadAllText(Path.Combine(run.folder, "BepInEx", "config", MelvolinPlugin.Guid + ".cfg"));
            Assert.Contains("TractionMultiplier = 1\n", written.Replace("\r", ""));
            Assert.Contains("CookAfterSeconds = 1\n", written.Replace("\r", ""));
            Assert.Contains("DragPerSecond = 0.75\n", written.Replace("\r", ""));
        }

        [Fact]
        public void QuittingUnpatchesEverything()
        {
            // Without a config file, the run must report all 47 patches while running and none
            // after quitting.
            var run = Start(null);
            Assert.Contains("Harmony patches of " + MelvolinPlugin.Guid + ": 47", run.output);
            Assert.Contains("Harmony patches of " + MelvolinPlugin.Guid + " after quitting: 0", run.output);
        }

        [Fact]
        public void WithoutTheMapLoaderNothingStaysPatched()
        {
            // The flag must make the run exit with code 1, print its notice, and leave zero
            // patches installed.
            var run = Start(null, "--without-map-loader");
            Assert.Equal(1, run.code);
            Assert.Contains("nao foi ativado", run.output);
            Assert.Contains("Harmony patches of " + MelvolinPlugin.Guid + ": 0", run.output);
        }
    }
}
