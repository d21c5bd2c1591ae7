/*
 * Exercises the RPG-7 rocket from loading through flight to the blast. Rocket.Launch and
 * GunExplosion.Detonate are called directly to test the flight and blast rules in isolation. Blast
 * damage is the peak times Falloff: one minus (distance to the target collider's closest point /
 * 6) to the power 1.4, reaching zero at 6 units. The peak is 380 for characters and 160 for
 * destructibles. Positions are turned into velocities at 60 frames per second.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValhallaArsenal.Tests;

public class RpgTests
{
    /// <summary>
    /// Example: a target 3 away gets 1 - 0.5^1.4 ≈ 0.621 of the peak, about 236 of 380.
    /// </summary>
    private static float Falloff(Vector3 blast, Component target) =>
        1f - Mathf.Pow(Vector3.Distance(blast, target.GetComponent<Collider>().ClosestPoint(blast)) / 6f, 1.4f);

    [Fact]
    public void Rocket_flies_to_the_crosshair_and_its_blast_hurts_the_creature_and_the_tree()
    {
        using var g = new Game();
        var load = g.Run("gunsgive", "equip RPG-7", "press R", "wait 200");
        // Loading plays rpg_load then rpg_load_lock and leaves four rockets in the inventory.
        Assert.Contains("Sound: rpg_load\nSound: rpg_load_lock", load);
        Assert.Equal(4, g.Count("PG-7V rocket"));
        var creature = (Character)g.World.Spawn("creature", 40);
        var tree = (Destructible)g.World.Spawn("tree", 42);
        var launch = g.Run("hold Block 12", "hold Block Attack 1");
        Assert.Matches("Sound: rpg_launch_[ab]", launch);
        // Right after launch exactly one flying rocket exists, with a light and a looping sound,
        // plus a backblast effect and camera shake.
        var rocket = Game.Named("PG7V_Flight").Single();
        Assert.True(rocket.GetComponent<Light>() && rocket.GetComponent<AudioSource>().loop);
        Assert.NotEmpty(Game.Named("Backblast"));
        Assert.True(g.World.Camera.m_shakeIntensity > 0f);
        var boom = g.Run("wait 40");
        Assert.Contains("Sound: guns_boom", boom);
        // Within 40 frames it hits, and both the FPVExplosion and the siege-bomb effect spawn
        // exactly once.
        var blast = Game.Named("FPVExplosion").Single();
        Assert.Single(Game.Named("fx_siegebomb_explosion(Clone)"));
        Assert.Equal(380f * Falloff(blast.position, creature), 1000f - creature.GetHealth(), 2);
        Assert.Equal(160f * Falloff(blast.position, tree), 500f - tree.m_health, 2);
        // Each named particle layer of the blast holds a fixed burst count.
        Assert.Equal(new[] { 45, 34, 90, 28 }, new[] { "Fire", "Smoke", "Sparks", "Dust" }.Select(n => blast.Find(n).GetComponent<ParticleSystem>().particleCount));
        // The blast light dims over the next 30 frames, and 160 frames later the rocket object is
        // destroyed.
        var flash = blast.GetComponent<Light>().intensity;
        Assert.False(rocket.Find("Warhead").gameObject.activeSelf);
        g.Run("wait 30");
        Assert.True(blast.GetComponent<Light>().intensity < flash);
        g.Run("wait 160");
        Assert.False(rocket);
        var inv = g.Player.GetInventory();
        // With the last four rockets removed, R shows the no-ammo message.
        inv.RemoveItem(inv.GetAllItems().Find(i => i.m_shared.m_name == "PG-7V rocket"), 4);
        Assert.Contains("Message: No PG-7V rocket", g.Run("press R"));
    }

    [Fact]
    public void Rocket_speeds_up_to_its_cap_falls_at_a_quarter_of_gravity_and_explodes_in_water()
    {
        using var g = new Game();
        g.Armed("RPG-7");
        g.Run("hold Block 12", "hold Block Attack 1");
        var rocket = Game.Named("PG7V_Flight").Single();
        var path = new System.Collections.Generic.List<Vector3> { rocket.position };
        while (rocket && !Game.Named("FPVExplosion").Any())
        {
            g.Host.Frames(1);
            path.Add(rocket.position);
        }
        // Per-frame displacement times 60 gives velocity in units per second.
        Vector3 V(int i) => (path[i + 1] - path[i]) * 60f;
        // The rocket leaves at 0.7 × 85 = 59.5 and by frame 60 has reached its cap of 1.3 × 85 =
        // 110.5, within one unit.
        Assert.Equal(85f * 0.7f, V(1).magnitude, 0.1f);
        Assert.InRange(V(60).magnitude, 85f * 1.3f, 85f * 1.3f + 1.01f);
        // Ten frames are a sixth of a second, so six times the change in vertical speed is the
        // acceleration: a quarter of -9.81, about -2.45.
        Assert.Equal(-9.81f / 4f, (V(70).y - V(60).y) * 6f, 1);
        // The rocket keeps pointing along its velocity until it explodes.
        Assert.True(Vector3.Angle(rocket.forward, V(path.Count - 3)) < 1f);
        var blast = Game.Named("FPVExplosion").Single().position;
        // It explodes below y = 0 and past ShoreZ, in the water.
        Assert.True(blast.y < 0f && blast.z > Example.World.ShoreZ, blast.ToString());
    }

    [Fact]
    public void Rocket_fired_at_the_sky_explodes_after_nine_seconds_and_passes_its_shooter_at_first()
    {
        using var g = new Game();
        g.Armed("RPG-7");
        // Aimed 60 up, the rocket is still flying after 535 frames and explodes within 10 more,
        // high in the air. Nine seconds is 540 frames.
        g.Run("look 60", "press Attack", "wait 535");
        Assert.Empty(Game.Named("FPVExplosion"));
        g.Run("wait 10");
        Assert.True(Game.Named("FPVExplosion").Single().position.y > 100f);

        var back = g.Player.transform.position + new Vector3(0f, 1f, -1f);
        // With the player passed as shooter, the rocket passes through them, so 5 frames later the
        // only explosion is still the one in the sky. With no shooter, the same launch blows up at
        // z ≈ -0.4.
        Rocket.Launch(back, Vector3.forward, g.Player, true, 0L);
        g.Run("wait 5");
        var sky = Game.Named("FPVExplosion").Single();
        Rocket.Launch(back, Vector3.forward, null, true, 0L);
        g.Run("wait 1");
        Assert.Equal(-0.4f, Game.Named("FPVExplosion").Except(new[] { sky }).Single().position.z, 1);
    }

    [Fact]
    public void Blast_falls_off_halves_behind_terrain_hits_each_target_once_and_pushes_loose_bodies()
    {
        using var g = new Game();
        GameObject Box(string layer, Vector3 at)
        {
            var go = new GameObject("box") { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = at;
            go.AddComponent<BoxCollider>();
            if (layer == "character") go.AddComponent<Character>().m_health = 1000f;
            return go;
        }
        // Each test box is a unit box, so its nearest face is 0.5 closer than its centre. That
        // gives distances of 3 for open and hidden, 2 for twice, 4 for the rock and 6.5 for far,
        // which is beyond the 6-unit reach.
        var blast = new Vector3(0f, 20f, 0f);
        var open = Box("character", blast + new Vector3(3.5f, 0f, 0f)).GetComponent<Character>();
        var twice = Box("character", blast + new Vector3(0f, 0f, 2.5f));
        var part = new GameObject("part") { layer = twice.layer };
        part.transform.SetParent(twice.transform, false);
        part.AddComponent<BoxCollider>();
        var hidden = Box("character", blast + new Vector3(-3.5f, 0f, 0f)).GetComponent<Character>();
        Box("terrain", blast + new Vector3(-1.5f, 0f, 0f));
        var rock = Box("static_solid", blast + new Vector3(0f, 0f, -4.5f)).AddComponent<Destructible>();
        var far = Box("character", blast + new Vector3(0f, 7f, 0f)).GetComponent<Character>();
        var loose = Box("item", blast + new Vector3(0f, -6.5f, 0f)).AddComponent<Rigidbody>();
        var pinned = Box("item", blast + new Vector3(0f, -4f, 0f)).AddComponent<Rigidbody>();
        pinned.isKinematic = true;
        var body = open.gameObject.AddComponent<Rigidbody>();

        GunExplosion.Detonate(blast, g.Player);
        float F(float d) => 1f - Mathf.Pow(d / 6f, 1.4f);
        Assert.Equal(380f * F(3f), 1000f - open.GetHealth(), 2);
        // twice also has a child collider, yet it takes damage only once, at distance 2.
        Assert.Equal(380f * F(2f), 1000f - twice.GetComponent<Character>().GetHealth(), 2);
        // The terrain box between the blast and hidden halves its damage.
        Assert.Equal(380f * F(3f) / 2f, 1000f - hidden.GetHealth(), 2);
        // The rock's damage is measured from 100 using the destructible peak of 160.
        Assert.Equal(160f * F(4f), 100f - rock.m_health, 2);
        Assert.Equal(1000f, far.GetHealth());
        // The loose body below the blast is pushed downward, away from it. The kinematic body and
        // the Rigidbody on the damaged character stay still.
        Assert.True(loose.linearVelocity.y < 0f);
        Assert.Equal(Vector3.zero, pinned.linearVelocity);
        Assert.Equal(Vector3.zero, body.linearVelocity);
    }
}
