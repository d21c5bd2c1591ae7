/*
 * Checks reload timing, ammo accounting and the sound and message lines printed by the Game
 * harness. As the assertions show, the AK-74M fills a 30-round magazine from 150 carried 5.45x39
 * rounds. The magazine fills only at the end of the reload. Swapping weapons, running out of
 * rounds and the AutoReload setting change what R and the trigger do.
 */
using System.Text.RegularExpressions;
using ValhallaArsenal.Example;
using Xunit;

namespace ValhallaArsenal.Tests;

public class ReloadTests
{
    [Fact]
    public void R_reloads_over_the_reload_time_with_its_cues_and_fills_the_magazine_at_the_end()
    {
        using var g = new Game();
        Assert.Contains("Sound: equip", g.Run("gunsgive", "equip AK-74M"));
        // No cue sounds in the first 20 frames after R. Within the next 130 frames mag_out,
        // mag_in, one of two bolt_back variants and bolt_forward follow in that order.
        Assert.DoesNotContain("Sound:", g.Run("press R", "wait 20"));
        var cues = g.Run("wait 130");
        Assert.Matches("mag_out(.|\n)*mag_in(.|\n)*bolt_back_[ab](.|\n)*bolt_forward", cues);
        Assert.DoesNotContain("ready", cues);
        // Until the final 'ready' cue the magazine is still empty and nothing has left the
        // inventory. Eight frames later, 30 rounds move from the 150 into the magazine.
        Assert.Equal(0, g.Mag);
        Assert.Equal(150, g.Count("5.45x39 rounds"));
        Assert.Contains("Sound: ready", g.Run("wait 8"));
        Assert.Equal(30, g.Mag);
        Assert.Equal(120, g.Count("5.45x39 rounds"));
        Assert.NotNull(g.Player.GetCurrentWeapon());
    }

    [Fact]
    public void Reload_takes_what_is_left_and_does_nothing_when_full_or_with_no_rounds()
    {
        using var g = new Game();
        g.Armed("AK-74M");
        // A full magazine ignores R.
        Assert.DoesNotContain("reloading", g.Run("press R", "wait 10"));
        // The bolt cues play only on an empty magazine's reload.
        Assert.DoesNotContain("bolt", g.Run("hold Attack 30", "press R", "wait 200"));
        var inv = g.Player.GetInventory();
        // Leaves only 10 carried rounds. Emptying the magazine then reloads just those 10, and the
        // carried count reaches zero.
        inv.RemoveItem(inv.GetAllItems().Find(i => i.m_shared.m_name == "5.45x39 rounds"), g.Count("5.45x39 rounds") - 10);
        g.Run("hold Attack 240", "wait 200");
        Assert.Equal(10, g.Mag);
        Assert.Equal(0, g.Count("5.45x39 rounds"));
        // With no rounds carried, R shows the 'No ... rounds' message. A second press within 60
        // frames does not repeat it, but a press after a further 60 frames does.
        Assert.Single(Regex.Matches(g.Run("press R", "wait 60", "press R"), "Message: No 5.45x39 rounds"));
        Assert.Contains("Message: No 5.45x39 rounds", g.Run("wait 60", "press R"));
    }

    [Fact]
    public void A_swap_cancels_the_reload_and_an_empty_trigger_clicks_and_reloads()
    {
        using var g = new Game();
        g.Run("gunsgive", "equip AK-74M");
        // A dry trigger clicks and starts a reload. Equipping another gun 60 frames in cancels it,
        // so after switching back the AK is still empty and all 150 rounds remain.
        var click = g.Run("press Attack");
        Assert.Contains("Sound: guns_click", click);
        Assert.Contains("reloading", click);
        Assert.Contains("Sound: equip", g.Run("wait 60", "equip M4 carbine"));
        g.Run("equip AK-74M", "wait 200");
        Assert.Equal(0, g.Mag);
        Assert.Equal(150, g.Count("5.45x39 rounds"));
        try
        {
            // With AutoReload off the dry trigger only clicks. The finally block turns it back on
            // for other tests.
            Cfg.AutoReload.Value = false;
            var dry = g.Run("press Attack", "wait 200");
            Assert.Contains("Sound: guns_click", dry);
            Assert.DoesNotContain("reloading", dry);
        }
        finally { Cfg.AutoReload.Value = true; }
    }
}
