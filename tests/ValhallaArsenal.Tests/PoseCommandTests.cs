/*
 * Drives the gunpose console command through the in-process Game harness and through a separately
 * launched process. It checks that listing, setting, rejecting bad input and resetting each reach
 * both the live PoseCfg values and the plugin's .cfg file. The first test restores the defaults in
 * a finally block, so later tests see the stock pose. The second test keeps its config in a fresh
 * temp directory, so its saved file cannot leak into other runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using ValhallaArsenal.Example;
using Xunit;

namespace ValhallaArsenal.Tests;

public class PoseCommandTests
{
    /// <summary>
    /// Re-read on every access, so each assertion sees the file as the preceding command left it.
    /// </summary>
    private static string ConfigText => File.ReadAllText(Path.Combine(Game.ConfigDir, GunsPlugin.Guid + ".cfg"));

    [Fact]
    public void Gunpose_lists_sets_saves_and_resets_the_pose_settings()
    {
        using var g = new Game();
        try
        {
            var list = g.Run("gunpose");
            // The listing has one 'Name = value' line per setting, and twelve such lines are
            // expected, with the low-ready pitch at its default of 32.
            Assert.Equal(12, list.Split('\n').Count(l => l.Contains(" = ")));
            Assert.Contains("LowReadyPitch = 32", list);

            // Names match case-insensitively (lowreadypitch), a vector takes three numbers and a
            // bool accepts 'off'. Each reply echoes the new value.
            Assert.Contains("LowReadyPitch = 30", g.Run("gunpose lowreadypitch 30"));
            Assert.Contains("AimShoulder = -0.1, 0, 0.05", g.Run("gunpose AimShoulder -0.1 0 0.05"));
            Assert.Contains("UseIK = false", g.Run("gunpose UseIK off"));
            Assert.Equal(30f, PoseCfg.LowPitch.Value);
            Assert.False(PoseCfg.UseIK.Value);
            Assert.Contains("LowReadyPitch = 30", ConfigText);
            Assert.Contains("AimShoulder = -0.1, 0, 0.05", ConfigText);

            // A bad value prints the usage and keeps the old one; an unknown name prints the list.
            Assert.Contains("Usage: gunpose", g.Run("gunpose AimShoulder 1 2"));
            // A comma-separated number such as '3,5' is rejected with the usage text.
            Assert.Contains("Usage: gunpose", g.Run("gunpose LowReadyPitch 3,5"));
            // The shoulder vector still holds the value set earlier, after the two-number attempt
            // was refused.
            Assert.Equal(new UnityEngine.Vector3(-0.1f, 0f, 0.05f), PoseCfg.AimShoulder.Value);
            var unknown = g.Run("gunpose nosuch 1");
            Assert.Contains("Unknown setting.", unknown);
            Assert.Contains("ElbowDrop = 0.5", unknown);
        }
        finally
        {
            // Reset runs even if an assertion fails, so the shared config goes back to defaults
            // for other tests. The checks after the block confirm that memory and file were both
            // restored.
            Assert.Contains("Pose reset", g.Run("gunpose reset"));
        }
        Assert.Equal(32f, PoseCfg.LowPitch.Value);
        Assert.True(PoseCfg.UseIK.Value);
        Assert.Contains("LowReadyPitch = 32", ConfigText);
    }

    [Fact]
    public void Pose_settings_changed_in_one_run_are_read_back_at_the_next()
    {
        // The process id suffix keeps separate test runs from sharing the directory, and any stale
        // copy is wiped first.
        var dir = Path.Combine(Path.GetTempPath(), "valhalla-arsenal-restart-" + System.Environment.ProcessId);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        string Start(string input)
        {
            // Runs the built program as a separate dotnet process with the temp dir as its working
            // directory, so the BepInEx/config tree is created under it.
            var psi = new ProcessStartInfo("dotnet", Path.ChangeExtension(typeof(World).Assembly.Location, ".dll"))
            {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            // Closing stdin ends the command input so the process can finish. Output is read fully
            // before WaitForExit so the child never blocks on a full pipe.
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
        Assert.Contains("LowReadyPitch = 30", Start("gunpose LowReadyPitch 30\n"));
        Assert.True(File.Exists(Path.Combine(dir, "BepInEx", "config", GunsPlugin.Guid + ".cfg")));
        // The second run only lists, so seeing 30 proves the value was loaded from the file that
        // the first run saved.
        Assert.Contains("LowReadyPitch = 30", Start("gunpose\n"));
        Directory.Delete(dir, true);
    }
}
