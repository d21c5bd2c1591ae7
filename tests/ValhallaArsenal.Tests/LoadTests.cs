/*
 * Checks what the first load of the plugin left behind: a config file named after GunsPlugin.Guid
 * holding every section and a few defaults, a live GunController, the Player.Awake patch, and no
 * engine errors.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace ValhallaArsenal.Tests;

public class LoadTests
{
    [Fact]
    public void Loader_binds_every_section_patches_the_game_and_adds_the_controller()
    {
        using var g = new Game();
        Assert.Contains("Valhalla Arsenal loaded", Game.LoadLog);
        var cfg = File.ReadAllText(Path.Combine(Game.ConfigDir, GunsPlugin.Guid + ".cfg"));
        foreach (var section in new[] { "Controls", "Effects", "Damage", "RPG-7", "Pose", "AK-74M", "M4 carbine", "RPG-7", "5.45x39 rounds", "5.56x45 rounds", "PG-7V rocket" })
            Assert.Contains("[" + section + "]", cfg);
        // Defaults are matched as the key = value lines written to the file.
        Assert.Contains("Reload = R", cfg);
        Assert.Contains("AimZoom = 1.6", cfg);
        Assert.Contains("Recipe = Iron:20,FineWood:6,LeatherScraps:4,Resin:6", cfg);
        Assert.Contains("LowReadyPitch = 32", cfg);
        Assert.NotNull(GunController.Instance);
        Assert.True(GunController.Instance.gameObject);
        // The Player.Awake patch: a player woken after the load carries a GunPose.
        Assert.NotNull(g.Player.GetComponent<GunPose>());
        Assert.Empty(Engine.Errors);
    }
}
