/*
 * Tests multiplayer behaviour against a second Player spawned in the same world, which stands in
 * for a peer. ZRoutedRpc.instance records each outgoing call in m_sent with its peer and method,
 * and Receive feeds a recorded call back as if that peer had sent it. Pose state travels through
 * the ZDO keys guns_aim, guns_pitch, guns_loaded and guns_rel. These are read back directly, and
 * DataRevision is used to count writes.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValhallaArsenal.Tests;

public class NetTests
{
    /// <summary>
    /// Spawns a player at the given distance ahead and, if a gun is named, equips it with that
    /// gun's prefab.
    /// </summary>
    private static Player Peer(Game g, float ahead, string gun)
    {
        var other = (Player)g.World.Spawn("player", ahead);
        if (gun != null) other.EquipItem(other.GetInventory().AddItem(GunItems.Prefabs[gun], 1));
        return other;
    }

    [Fact]
    public void Shots_sent_to_a_peer_replay_at_that_peers_player_and_not_twice_at_the_sender()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var other = Peer(g, -3f, "GunAK74M");
        // The peer's id is the owner of its ZDO, the id that routed calls are addressed to.
        var peer = other.GetComponent<ZNetView>().GetZDO().GetOwner();
        var shot = g.Run("wait 20", "press Attack");
        // One fire sound at the sender: the local shot plays once, and the copy sent out does not
        // play again locally.
        Assert.Single(Regex.Matches(shot, "Sound: ak74_fire"));
        Assert.Contains(ZRoutedRpc.instance.m_sent, s => s.Peer == peer && s.Method == "Guns_Shot");
        var gun = other.transform.Find("HeldGun");
        var before = gun.position;
        var replay = g.Run("replay");
        Assert.Single(Regex.Matches(replay, "Sound: ak74_fire"));
        // The replayed shot pushes the peer's held gun back against its own forward axis by more
        // than 0.01. It leaves a muzzle flash at the muzzle and a casing within a unit of it.
        Assert.True(Vector3.Dot(gun.position - before, gun.forward) < -0.01f);
        var muzzle = gun.Find("Muzzle").position;
        Assert.Contains(Game.Named("MuzzleFlash"), f => Vector3.Distance(f.position, muzzle) < 0.1f);
        Assert.Contains(Game.Named("GunCasing"), c => Vector3.Distance(c.position, muzzle) < 1f);
    }

    [Fact]
    public void The_local_pose_goes_to_the_zdo_at_most_ten_times_a_second_past_its_tolerances()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var zdo = g.Player.GetComponent<ZNetView>().GetZDO();
        var rev = zdo.DataRevision;
        g.Run("wait 60");
        // While nothing changes, 60 frames pass without a single write.
        Assert.Equal(rev, zdo.DataRevision);
        g.Run("look 20", "hold Block 20");
        Assert.True(zdo.GetBool("guns_aim") && zdo.GetBool("guns_loaded"));
        Assert.Equal(20f, zdo.GetFloat("guns_pitch"), 0);
        g.Run("look 20.5", "wait 20");
        Assert.Equal(20f, zdo.GetFloat("guns_pitch"), 0);
        g.Run("hold Attack 200", "wait 10");
        int ticks = 0;
        // Mid-reload the pose keeps changing, yet only 8 to 10 of 60 frames write to the ZDO, the
        // rate the test name gives as ten a second.
        for (int i = 0; i < 60; i++)
        {
            rev = zdo.DataRevision;
            g.Host.Frames(1);
            if (zdo.DataRevision != rev) ticks++;
        }
        Assert.InRange(ticks, 8, 10);
        Assert.InRange(zdo.GetFloat("guns_rel"), 0.3f, 0.9f);
        // Passing true as the default means a missing key would read as loaded, so only a written
        // false passes.
        Assert.False(zdo.GetBool("guns_loaded", true));
        g.Run("wait 120");
        // Once the reload ends, the progress key is back at -1 and the gun reads as loaded.
        Assert.Equal(-1f, zdo.GetFloat("guns_rel"));
        Assert.True(zdo.GetBool("guns_loaded"));
    }

    [Fact]
    public void A_peers_player_poses_from_its_zdo_keys()
    {
        using var g = new Game();
        var other = Peer(g, 5f, "GunAK74M");
        var zdo = other.GetComponent<ZNetView>().GetZDO();
        zdo.Set("guns_aim", true);
        zdo.Set("guns_pitch", 20f);
        g.Run("wait 30");
        var gun = other.transform.Find("HeldGun");
        // With guns_aim and a pitch of 20 set by hand, the peer's held gun tilts 20 degrees up
        // from the peer's facing within 30 frames.
        Assert.Equal(20f, Vector3.Angle(gun.forward, other.transform.forward), 0);
        Assert.True(gun.forward.y > 0f);
        zdo.Set("guns_rel", 0.5f);
        g.Run("wait 1");
        // A reload progress of 0.5 hides the magazine on the peer's gun.
        Assert.False(gun.Find("Mag").gameObject.activeSelf);
    }

    [Fact]
    public void A_peers_rocket_deals_no_damage_and_goes_with_its_boom_while_alone_only_the_blast_is_sent()
    {
        using var g = new Game();
        g.Armed("RPG-7");
        var creature = (Character)g.World.Spawn("creature", 40);
        var yaw = g.Player.m_lookYaw;
        g.Run("hold Block 12", "hold Block Attack 1", "wait 60");
        // With no other player nothing is sent, and the blast happens locally.
        Assert.Empty(ZRoutedRpc.instance.m_sent);
        Assert.Single(Game.Named("FPVExplosion"));
        var hurt = creature.GetHealth();

        g.Run("press R", "wait 200");
        Peer(g, -3f, null);
        // The first rocket's recoil turned the player by a random amount.
        g.Player.m_lookYaw = yaw;
        g.Run("look 0", "hold Block 12", "hold Block Attack 1", "wait 60");
        // With a peer present, the launch and the blast are each sent once, in that order. Sound
        // calls are left out of the comparison.
        Assert.Equal(new[] { "Guns_Rocket", "Guns_Boom" }, ZRoutedRpc.instance.m_sent.Select(s => s.Method).Where(m => m != "Guns_Sfx"));
        hurt = creature.GetHealth();
        var sent = ZRoutedRpc.instance.m_sent.ToArray();
        var peer = sent[0].Peer;
        // Feeds the recorded launch back as if from the peer and returns the rocket object it
        // created.
        Transform Launch()
        {
            var flying = Game.Named("PG7V_Flight");
            ZRoutedRpc.instance.Receive(peer, "Guns_Rocket", sent.First(s => s.Method == "Guns_Rocket").Args);
            return Game.Named("PG7V_Flight").Except(flying).Single();
        }
        Launch();
        g.Run("wait 60");
        // The peer's rocket flies for 60 frames without changing the creature's health.
        Assert.Equal(hurt, creature.GetHealth());
        var rocket = Launch();
        g.Run("wait 5");
        Assert.True(rocket.Find("Warhead").gameObject.activeSelf);
        var booms = Game.Named("FPVExplosion").Length;
        // The peer's blast message adds one explosion and hides the flying rocket's warhead.
        ZRoutedRpc.instance.Receive(peer, "Guns_Boom", sent.First(s => s.Method == "Guns_Boom").Args);
        g.Run("wait 1");
        Assert.Equal(booms + 1, Game.Named("FPVExplosion").Length);
        Assert.False(rocket.Find("Warhead").gameObject.activeSelf);
    }
}
