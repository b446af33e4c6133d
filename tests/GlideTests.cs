/*
 * Tests of gliding, run through a scripted world. Each test calls Fresh, takes a log mark with
 * Mark, and runs newline-separated commands through Do. It then checks the glide tier, speed,
 * velocity, stamina, health and log lines that result. Fresh comes first in every case, so no test
 * sees another's player.
 */
using System;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests;

public class GlideTests
{
    [Fact]
    public void GlidesSteersDivesBrakesAndLandsSoftly()
    {
        var h = Fresh();
        var log = Mark();
        Do("equip Skysail_WolfPelt\nup 30\njump\nwait 1.5");
        // The wolf-pelt sail opens at tier 3. After 1.5 s the glide has settled near 12 m/s
        // forward with a sink of about 2.4 m/s.
        Assert.Equal(3, Glide);
        Assert.InRange(Speed, 11.5f, 12.5f);
        Assert.InRange(Velocity.y, -2.6f, -2.2f);
        // Stamina is read first so that the drop over the next second gives the drain rate, about
        // 1.9 per second.
        float stamina = h.Local.GetStamina();
        Do("wait 1");
        Assert.InRange(stamina - h.Local.GetStamina(), 1.85f, 1.95f);
        // Holding Forward dives: speed climbs to about 16 m/s and the sink passes 3.5 m/s.
        Do("hold Forward 2");
        Assert.InRange(Speed, 15.5f, 16.5f);
        Assert.True(Velocity.y < -3.5f);
        // Holding Backward brakes the glide down to 5.5–7 m/s.
        Do("hold Backward 2");
        Assert.InRange(Speed, 5.5f, 7f);
        Do("turn 90\nwait 0.5");
        // 100° a second: half a second turns the glide, and the player with it, 50° toward the camera.
        Assert.Equal(50f, Vector3.Angle(Vector3.forward, h.Local.transform.forward), 0);
        Do("wait 1.5");
        Assert.True(Vector3.Angle(h.Local.transform.forward, new Vector3(Velocity.x, 0, Velocity.z)) < 10f);
        // Below 2 m the sink eases toward 1 m/s.
        float lastSink = 0;
        // Steps 0.05 s at a time while the glide stays open, up to 400 steps (20 s), so lastSink
        // keeps the vertical velocity from the final step before it closes.
        for (int i = 0; i < 400 && Glide > 0; i++)
        {
            lastSink = Velocity.y;
            Do("wait 0.05");
        }
        Assert.InRange(lastSink, -1.8f, -1f);
        Do("wait 1");
        // The close reason is "landed", and health still at 100 shows the landing did no damage.
        Assert.Contains("[glide] close: landed", log());
        Assert.True(h.Local.IsOnGround());
        Assert.Equal(100f, h.Local.m_health);
    }

    [Fact]
    public void OpensOnlyHighEnoughWithStaminaAndAnyCapeGivesItsTier()
    {
        var h = Fresh();
        var log = Mark();
        // A 2 m drop is under MinHeight 3, so the sail stays shut and the log gives the height.
        Do("equip Skysail_WolfPelt\nup 2\njump");
        Assert.Equal(0, Glide);
        Assert.Contains("[glide] too low to open: 2.0 m (MinHeight 3)", log());
        // The count is taken first, so the failed open with 4 stamina must add exactly one flash.
        int flashes = Hud.instance.m_staminaFlashes;
        Do("up 30\nstamina 4\njump");
        Assert.Equal(0, Glide);
        Assert.Equal(flashes + 1, Hud.instance.m_staminaFlashes);
        Assert.Contains("[HUD Center] Not enough stamina to open the sail", log());
        // Any cape opens a glide at its own tier. Fresh resets between capes so each one starts
        // from the ground with full stamina.
        foreach (var (cape, tier) in new[] { ("CapeDeerHide", 1), ("CapeLinen", 4), ("Skysail_Carapace", 5) })
        {
            Fresh();
            Do($"equip {cape}\nup 30\nstamina 100\njump\nwait 0.2");
            Assert.Equal(tier, Glide);
        }
    }

    [Fact]
    public void ClosesForEachReason()
    {
        // Each pair is an action that closes the sail and the reason it logs: stamina at zero,
        // unequipping, or jumping again.
        foreach (var (how, why) in new[] { ("stamina 0", "out of stamina"), ("equip none", "sail taken off"), ("jump", "closed") })
        {
            Fresh();
            var log = Mark();
            Do("equip Skysail_TrollHide\nup 30\njump\nwait 0.5");
            Assert.Equal(2, Glide);
            Do(how + "\nwait 0.1");
            Assert.Equal(0, Glide);
            Assert.Contains("[glide] close: " + why, log());
        }
    }

    /// <summary>
    /// No damage up to 4 m, then linear to 100 at 20 m. For example, 14 m gives (10/16)·100 = 62.5.
    /// </summary>
    static float FallDamage(float metres) => Mathf.Clamp01((metres - 4f) / 16f) * 100f;

    [Fact]
    public void ClosingInTheAirSoftensOnlyTheNextFall()
    {
        var h = Fresh();
        // The second jump closes the sail in mid-air, after half a second of gliding from 14 m.
        Do("equip Skysail_WolfPelt\nup 14\njump\nwait 0.5\njump");
        Assert.Equal(0, Glide);
        float closedAt = h.Local.transform.position.y;
        Do("wait 3");
        // The y position at closing is taken as the fall height, and the damage is halved. A close
        // at 12 m would leave 100 − 25 = 75.
        Assert.Equal(100f - 0.5f * FallDamage(closedAt), h.Local.m_health, 1);
        // After a moment on the ground the soft fall is over: the same kind of fall hurts fully.
        h.Local.m_health = 100;
        Do("up 14\nwait 3");
        // The same 14 m drop now costs the full 62.5, leaving 37.5.
        Assert.Equal(100f - FallDamage(14), h.Local.m_health, 1);
    }

    [Fact]
    public void ControlsAreLockedWhileGliding()
    {
        var h = Fresh();
        var p = h.Local;
        // On the ground the call passes through, setting move direction, crouch, run, auto-run and
        // dodge.
        p.SetControls(Vector3.forward, true, false, false, false, false, false, false, true, true, true, true);
        Assert.Equal((Vector3.forward, true, true, true, true), (p.m_moveDir, p.m_crouch, p.m_run, p.m_autoRun, p.m_dodge));
        Do("equip Skysail_WolfPelt\nup 30\njump\nhold Forward 0.2");
        Assert.Equal(Vector3.zero, p.m_moveDir);
        p.SetControls(Vector3.forward, true, false, false, false, false, false, false, true, true, true, true);
        // While gliding, the same call leaves movement, crouch, run, auto-run and dodge cleared,
        // but attack still gets through.
        Assert.Equal((Vector3.zero, false, false, false, false, true), (p.m_moveDir, p.m_crouch, p.m_run, p.m_autoRun, p.m_dodge, p.m_attack));
    }
}
