/*
 * Fires the rifles at targets spawned in the harness world. It checks fire rate, damage per
 * bullet, falloff over range, PvP rules, hits on destructibles and the effects each shot spawns. A
 * spawned creature starts at 1000 health and each full-strength bullet takes 34. 'hold Block 12'
 * raises the sights before the trigger is held.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValhallaArsenal.Example;
using Xunit;

namespace ValhallaArsenal.Tests;

public class RifleTests
{
    [Fact]
    public void Held_trigger_fires_at_the_guns_rate_and_hits_what_is_ahead()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var creature = (Character)g.World.Spawn("creature", 20);
        var pitch = g.Player.m_lookPitch;
        // Sixty frames of fire use 9 to 11 rounds, and each fired round prints exactly one fire
        // sound.
        var shots = g.Run("hold Block 12", "hold Block Attack 60");
        Assert.InRange(g.Mag, 19, 21);
        Assert.Equal(30 - g.Mag, Regex.Matches(shots, "Sound: ak74_fire").Count);
        var lost = 1000f - creature.GetHealth();
        // The total damage must be a whole multiple of 34, so every hit at 20 units did full
        // damage. Recoil lowers the look pitch, and hits raise the Crossbows skill.
        Assert.True(lost > 0f && lost % 34f == 0f, "lost " + lost);
        Assert.Contains("hit marker", shots);
        Assert.True(g.Player.GetSkills().GetSkillLevel(Skills.SkillType.Crossbows) > 0f);
        Assert.True(g.Player.m_lookPitch < pitch);

        g.Run("equip M4 carbine", "press R", "wait 200", "look 20", "hold Attack 60");
        Assert.InRange(g.Mag, 17, 18);
    }

    [Fact]
    public void Damage_falls_off_past_forty_percent_of_range_and_nothing_is_hit_beyond_it()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        Character Wall(float ahead)
        {
            var c = (Character)g.World.Spawn("creature", ahead);
            c.GetComponent<BoxCollider>().size = new Vector3(40f, 40f, 1f);
            return c;
        }
        // A wall 270 ahead is out of range and takes nothing.
        var far = Wall(270f);
        g.Run("hold Block 12", "hold Block Attack 1");
        Assert.Equal(1000f, far.GetHealth());
        var near = Wall(150f);
        // Distance on z from the camera to the near face of the wall 150 ahead, which is 1 deep.
        float d = 149.5f - g.World.Camera.transform.position.z;
        var shot = g.Run("hold Block 12", "hold Block Attack 1");
        Assert.True(near.GetHealth() < 1000f, shot);
        // Damage falls from full at 104 to half at 260 (104 + 156), and 104 is 40% of 260.
        // Example: at d = 150 the factor is Lerp(1, 0.5, 46/156) ≈ 0.853, about 29 damage.
        Assert.Equal(34f * Mathf.Lerp(1f, 0.5f, (d - 104f) / 156f), 1000f - near.GetHealth(), 1);
    }

    [Fact]
    public void Players_are_hit_only_with_pvp_on_unless_pvp_is_ignored()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var other = (Player)g.World.Spawn("player", 10);
        void Fire() => g.Run("look -2", "hold Block 12", "hold Block Attack 1", "wait 10");
        // The other player starts at 100. With PvP off it is untouched; with PvP on, or with
        // IgnorePvP set, each single shot takes 34 (100 to 66 to 32).
        Fire();
        Assert.Equal(100f, other.GetHealth());
        other.m_pvp = true;
        Fire();
        Assert.Equal(66f, other.GetHealth());
        other.m_pvp = false;
        try
        {
            Cfg.IgnorePvP.Value = true;
            Fire();
            Assert.Equal(32f, other.GetHealth());
        }
        finally { Cfg.IgnorePvP.Value = false; }
    }

    [Fact]
    public void A_tree_takes_the_shot_as_a_destructible_with_no_marker_or_skill()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var tree = (Destructible)g.World.Spawn("tree", 20);
        var behind = (Character)g.World.Spawn("creature", 25);
        // The tree at 20 stops the bullet, so the creature at 25 behind it keeps 1000 health. The
        // impact lands near the tree's face at z ≈ 19.7, with no hit marker or skill gain.
        var shot = g.Run("hold Block 12", "hold Block Attack 1");
        Assert.Equal(1000f, behind.GetHealth());
        Assert.Equal(500f, tree.m_health);
        Assert.DoesNotContain("hit marker", shot);
        Assert.Equal(0f, g.Player.GetSkills().GetSkillLevel(Skills.SkillType.Crossbows));
        Assert.Contains(Game.Named("BulletImpact"), t => Mathf.Abs(t.position.z - 19.7f) < 0.1f);
    }

    [Fact]
    public void Each_shot_makes_a_capped_voice_a_flash_a_tracer_an_impact_and_a_casing()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        g.World.Spawn("creature", 20);
        try
        {
            // A TracerChance of 1 makes every shot draw a tracer.
            Cfg.TracerChance.Value = 1f;
            int voices = 0, flashes = 0, tracers = 0;
            g.Run("hold Block 12");
            for (int i = 0; i < 30; i++)
            {
                // Each step advances one frame with both mouse buttons held, firing while aimed,
                // then samples the live effects.
                g.Host.Frames(1, KeyCode.Mouse0, KeyCode.Mouse1);
                // Tracks the peak number of fire voices playing at once, which must equal
                // MaxShotVoices.
                voices = Mathf.Max(voices, Object.FindObjectsOfType<AudioSource>().Count(s => s.isPlaying && s.clip.name == "ak74_fire@0.38"));
                flashes += Game.Named("MuzzleFlash").Length > 0 ? 1 : 0;
                tracers += Game.Named("Tracer").Length > 0 ? 1 : 0;
            }
            Assert.Equal(Cfg.MaxShotVoices.Value, voices);
            Assert.True(flashes >= 5 && tracers >= 5);
            Assert.NotEmpty(Game.Named("BulletImpact"));
            // There is one casing per fired round, each already moving.
            Assert.Equal(30 - g.Mag, Game.Named("GunCasing").Length);
            Assert.All(Game.Named("GunCasing"), c => Assert.NotEqual(Vector3.zero, c.GetComponent<Rigidbody>().linearVelocity));
        }
        finally { Cfg.TracerChance.Value = 0.5f; }
    }
}
