/*
 * Checks where the pose code places the held gun, the stock and the hands on a player. It compares
 * transforms found by name against positions rebuilt from bone positions and fixed offsets in the
 * player's or the gun's frame. Bone finds any child transform, including inactive ones, by exact
 * name, and Held finds the gun object placed directly under the player. Tests that change PoseCfg
 * restore it with 'gunpose reset' in a finally block.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValhallaArsenal.Tests;

public class PoseTests
{
    private static Transform Bone(Player p, string name) => p.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    private static Transform Held(Player p) => p.transform.Find("HeldGun");

    [Fact]
    public void Equipped_gun_is_held_at_low_ready_instead_of_the_games_hand_copy()
    {
        using var g = new Game();
        // After 30 frames the game's own copy under the right hand must have every renderer
        // disabled, while HeldGun is shown instead.
        Assert.Contains("GunPose: holding AK-74M", g.Run("gunsgive", "equip AK-74M", "wait 30"));
        var gun = Held(g.Player);
        var copy = Bone(g.Player, "RightHand").Find("attach(Clone)").GetComponentsInChildren<Renderer>(true);
        Assert.NotEmpty(copy);
        Assert.All(copy, r => Assert.False(r.enabled));
        var chest = Bone(g.Player, "Spine2").position;
        var t = g.Player.transform;
        // The default low-ready offset from the Spine2 bone is 0.14 right, 0.2 down and 0.3
        // forward in the player's frame, matched within 0.1 mm.
        Assert.True(Vector3.Distance(chest + t.right * 0.14f - t.up * 0.2f + t.forward * 0.3f, gun.position) < 1e-4f);
        // Expected rotation: forward turned -28 degrees about the player's up axis, then 32
        // degrees about its right axis, with up kept as the up hint.
        var low = Quaternion.LookRotation(Quaternion.AngleAxis(32f, t.right) * Quaternion.AngleAxis(-28f, t.up) * t.forward, t.up);
        Assert.True(Quaternion.Angle(low, gun.rotation) < 0.01f);
        try
        {
            g.Run("gunpose LowReadyPitch 10");
            // The new pitch applies to the held gun at once. Measured in the player's forward/up
            // plane, it reads 10 degrees within one degree.
            Assert.Equal(10f, Vector3.Angle(Vector3.ProjectOnPlane(gun.forward, t.right), t.forward), 1);
        }
        finally { g.Run("gunpose reset"); }
        // After one frame with the player moved to y = -2, the game's hand copy is shown again and
        // HeldGun is deactivated.
        g.Player.transform.position = new Vector3(0f, -2f, 0f);
        g.Run("wait 1");
        Assert.All(copy, r => Assert.True(r.enabled));
        Assert.False(gun.gameObject.activeSelf);
    }

    [Fact]
    public void Aimed_rifle_stock_sits_at_the_shoulder_and_the_launcher_rests_on_its_point()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        g.Run("hold Block 20");
        var t = g.Player.transform;
        var stock = Held(g.Player).Find("Stock").position;
        // While aiming (Block held), the Stock marker must sit on the RightArm bone shifted 0.05
        // left, 0.02 down and 0.07 forward.
        var shoulder = Bone(g.Player, "RightArm").position - t.right * 0.05f - t.up * 0.02f + t.forward * 0.07f;
        Assert.True(Vector3.Distance(shoulder, stock) < 1e-3f, $"{shoulder} {stock}");
        g.Run("equip RPG-7", "wait 20");
        // The launcher instead rests its Shoulder marker at Spine2 plus 0.13 right and 0.28 up.
        var rest = Bone(g.Player, "Spine2").position + t.right * 0.13f + t.up * 0.28f;
        Assert.True(Vector3.Distance(rest, Held(g.Player).Find("Shoulder").position) < 1e-3f);
    }

    [Fact]
    public void IK_puts_the_hands_on_the_grips_with_elbows_toward_the_poles_unless_it_is_off()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        // Both the low-ready pose and the aimed pose are checked against the same grip offsets.
        foreach (var aim in new[] { "wait 20", "hold Block 20" })
        {
            g.Run(aim);
            var gun = Held(g.Player);
            // The right-hand target is a fixed offset in the gun's local frame from the gun
            // origin, and the left is offset from the GripL marker. Both must match within 5 mm.
            var right = gun.position + gun.rotation * new Vector3(0f, 0.035f, -0.06f);
            var left = gun.Find("GripL").position + gun.rotation * new Vector3(-0.03f, -0.035f, -0.05f);
            Assert.True(Vector3.Distance(right, Bone(g.Player, "RightHand").position) < 0.005f, aim);
            Assert.True(Vector3.Distance(left, Bone(g.Player, "LeftHand").position) < 0.005f, aim);
            var t = g.Player.transform;
            var arm = Bone(g.Player, "RightArm").position;
            var axis = right - arm;
            var pole = Bone(g.Player, "Spine2").position + t.right * 0.5f - t.up * 0.5f - t.forward * 0.1f;
            // Both the forearm bone and the pole point are projected onto the plane normal to the
            // shoulder-to-hand axis. A positive dot product means the elbow bends toward the pole
            // side.
            Assert.True(Vector3.Dot(Vector3.ProjectOnPlane(Bone(g.Player, "RightForeArm").position - arm, axis), Vector3.ProjectOnPlane(pole - arm, axis)) > 0f);
        }
        try
        {
            g.Run("gunpose UseIK off");
            // With IK off, the arm bones stay at identity local rotation.
            Assert.Equal(Quaternion.identity, Bone(g.Player, "LeftArm").localRotation);
            Assert.Equal(Quaternion.identity, Bone(g.Player, "RightForeArm").localRotation);
        }
        finally { g.Run("gunpose reset"); }
    }

    [Fact]
    public void Reloads_move_the_magazine_and_the_warhead_and_a_shot_kicks_the_gun_back()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        var mag = Held(g.Player).Find("Mag");
        var home = mag.localPosition;
        // Six frames of fire leave a part-used magazine, so R starts a reload. Forty-six frames
        // in, the Mag part has dropped more than 0.1 below its home position.
        g.Run("hold Attack 6", "press R", "wait 46");
        Assert.True(mag.localPosition.y < home.y - 0.1f);
        g.Run("wait 31");
        // Later the magazine is hidden. After the full reload it is active again, exactly at its
        // starting local position.
        Assert.False(mag.gameObject.activeSelf);
        g.Run("wait 80");
        Assert.True(mag.gameObject.activeSelf && mag.localPosition == home);

        var before = Held(g.Player).position;
        g.Run("press Attack");
        // One shot kicks the gun back more than 1 cm along its own forward axis.
        Assert.True(Vector3.Dot(Held(g.Player).position - before, Held(g.Player).forward) < -0.01f);

        // On the launcher, the Warhead shows while loaded and is hidden once fired. It reappears
        // more than 0.2 off its seat during the reload and settles back on the seat when the
        // reload completes.
        g.Run("equip RPG-7", "press R", "wait 200");
        var warhead = Held(g.Player).Find("Warhead");
        var seat = warhead.localPosition;
        Assert.True(warhead.gameObject.activeSelf);
        g.Run("press Attack", "wait 20");
        Assert.False(warhead.gameObject.activeSelf);
        g.Run("press R", "wait 80");
        Assert.True(warhead.gameObject.activeSelf && Vector3.Distance(warhead.localPosition, seat) > 0.2f);
        g.Run("wait 120");
        Assert.True(warhead.gameObject.activeSelf && warhead.localPosition == seat);
    }
}
