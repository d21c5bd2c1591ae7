/*
 * Drives GunController's aiming through the example host and checks what the player sees and
 * feels. Each test arms the player with Armed, which gives the guns, equips one and completes a
 * reload. It then feeds script lines such as "hold Block 10" or "wait 11", each ending in a frame
 * count. Results are read from the static GunController.AdsWeight, both cameras' field of view,
 * the BulletImpact objects a shot leaves, the game's own attack and block state, and the HUD lines
 * the host prints.
 */
using System.Linq;
using UnityEngine;
using ValhallaArsenal.Example;
using Xunit;

namespace ValhallaArsenal.Tests;

public class AimTests
{
    [Fact]
    public void Holding_block_aims_and_zooms_both_cameras_until_released()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var cam = g.World.Camera;
        g.Run("hold Block 10");
        Assert.Equal(1f, GunController.AdsWeight);
        // 65 is GameCamera's default field of view and 1.6 is the default AimZoom in the config.
        // Full aim therefore gives 65 / 1.6 = 40.625 degrees, on the main camera and the sky
        // camera alike.
        Assert.Equal(65f / 1.6f, cam.GetComponent<Camera>().fieldOfView, 3);
        Assert.Equal(65f / 1.6f, cam.m_skyCamera.fieldOfView, 3);
        // The body turns by yaw only, so the aim pitch stays out of the player's rotation.
        Assert.Equal(g.Player.m_lookYaw, g.Player.transform.rotation);
        g.Run("wait 11");
        Assert.Equal(0f, GunController.AdsWeight);
        Assert.Equal(65f, cam.GetComponent<Camera>().fieldOfView);
    }

    [Fact]
    public void Aimed_shots_spread_less_and_kick_less()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        // The target is widened to 40 by 40 so that every shot, however spread, lands on it and
        // leaves an impact to measure.
        g.World.Spawn("creature", 20).GetComponent<BoxCollider>().size = new Vector3(40f, 40f, 1f);
        (float Spread, float Kick) Shoot(bool aimed)
        {
            float spread = 0f, kick = 0f;
            for (int i = 0; i < 8; i++)
            {
                g.Player.m_lookYaw = Quaternion.identity;
                // Yaw is reset before each shot, and each shot follows 12 frames of either aiming
                // or waiting, so every shot starts from the same view after the same pause.
                g.Run("look 0", aimed ? "hold Block 12" : "wait 12");
                var cam = g.World.Camera.transform;
                var (pos, fwd) = (cam.position, cam.forward);
                var before = Game.Named("BulletImpact");
                // One frame with the trigger held fires one round. When aimed, the block key stays
                // down so the aim holds.
                g.Host.Frames(1, aimed ? new[] { KeyCode.Mouse0, KeyCode.Mouse1 } : new[] { KeyCode.Mouse0 });
                var hit = Game.Named("BulletImpact").Except(before).Single();
                // Spread is the largest angle, in degrees, between the camera's forward and the
                // line to an impact. Kick is the largest upward pitch, which recoil makes
                // negative.
                spread = Mathf.Max(spread, Vector3.Angle(hit.position - pos, fwd));
                kick = Mathf.Max(kick, -g.Player.m_lookPitch);
            }
            return (spread, kick);
        }
        // Seeding Unity's random generator gives the same spread on every run.
        Random.InitState(5);
        var hip = Shoot(false);
        var aimed = Shoot(true);
        // Aimed and hip results must fall on either side of a gap: 0.36 to 0.5 degrees for spread,
        // 0.73 to 0.85 for kick.
        Assert.True(aimed.Spread < 0.36f && hip.Spread > 0.5f, $"{aimed.Spread} vs {hip.Spread}");
        Assert.True(aimed.Kick < 0.73f && hip.Kick > 0.85f, $"{aimed.Kick} vs {hip.Kick}");
    }

    [Fact]
    public void With_a_gun_in_hand_the_games_own_attack_block_and_hide_do_not_start()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        g.Run("hold Attack Block 1");
        Assert.False(g.Player.InAttack());
        Assert.False(g.Player.IsBlocking());
        // StartAttack called directly must refuse too, not only the Attack key.
        Assert.False(g.Player.StartAttack(null, false));
        g.Player.GetInventory().AddItem(World.Prefab("Club"), 1);
        g.Run("equip Club", "hold Attack Block 1");
        Assert.True(g.Player.InAttack());
        Assert.True(g.Player.IsBlocking());
        // With the club in hand, R is the game's Hide button and puts the weapon away; with a gun,
        // the same key reloads.
        g.Run("press R");
        Assert.Null(g.Player.GetCurrentWeapon());
    }

    [Fact]
    public void No_aim_or_shot_while_reloading_swimming_or_with_a_screen_open()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        // Six frames of fire leave the magazine short, so R starts a reload, and Block held during
        // that reload must not raise the weight.
        g.Run("hold Attack 6", "press R", "hold Block 10");
        Assert.Equal(0f, GunController.AdsWeight);
        g.Run("wait 200");
        // Each case holds Block and Attack together for 10 frames. It passes only if the aim
        // weight stayed at 0 and no round left the magazine.
        void NoInput(string what)
        {
            var mag = g.Mag;
            g.Run("hold Block Attack 10");
            Assert.True(GunController.AdsWeight == 0f && g.Mag == mag, what);
        }
        try
        {
            InventoryGui.s_visible = true;
            NoInput("inventory");
            InventoryGui.s_visible = false;
            g.World.Console.m_visible = true;
            NoInput("console");
            g.World.Console.m_visible = false;
            g.Player.transform.position = new Vector3(0f, -2f, 0f);
            NoInput("swimming");
        }
        finally
        {
            // InventoryGui's flag is static and outlives this Game, so it is cleared even when an
            // assertion fails. The console flag belongs to this world's Console.
            InventoryGui.s_visible = false;
        }
    }

    [Fact]
    public void Hud_shows_the_magazine_the_gun_the_reload_bar_and_the_hit_marker()
    {
        using var g = new Game();
        // Before any reload the magazine is empty and the reserve holds the 150 rounds gunsgive
        // adds. The count's colour here differs from the white shown once the magazine is loaded.
        Assert.Contains("HUD: 0 / 150 #FF664C | AK-74M #FFD999", g.Run("gunsgive", "equip AK-74M"));
        g.Run("press R", "wait 30");
        // Textless GUI draws are the bars. When the widest of them measures 200, the narrowest is
        // returned as the fill width; otherwise -1, so a missing bar fails the check below.
        float Bar() => GUI.Drawn.Where(d => d.text == null).Max(d => d.rect.width) == 200f ? GUI.Drawn.Where(d => d.text == null).Min(d => d.rect.width) : -1f;
        var early = Bar();
        g.Run("wait 60");
        Assert.True(Bar() > early && early > 0f);
        // Once the reload completes, 30 rounds have moved out of the reserve: 150 - 30 = 120.
        Assert.Contains("HUD: 30 / 120 #FFFFFF | AK-74M #FFD999", g.Run("wait 100"));
        // Ten single presses, six frames apart, fire one round each: 30 - 10 = 20.
        Assert.Contains("HUD: 20 / 120 #FFFFFF", g.Run(Enumerable.Repeat(new[] { "press Attack", "wait 6" }, 10).SelectMany(l => l).ToArray()));
        g.World.Spawn("creature", 20);
        var shots = g.Run("look 0", "hold Block 12", "hold Block Attack 1");
        Assert.Contains("| hit marker", shots);
        // Quiet frames print no HUD line, so the line printed within the next two frames is the
        // one that drops the marker.
        Assert.DoesNotContain("HUD", g.Run("wait 8"));
        Assert.DoesNotContain("hit marker", g.Run("wait 2").Split('\n').Last(l => l.StartsWith("HUD")));
    }
}
