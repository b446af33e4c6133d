/*
 * Tests of how a glide looks: the hip tilt on local and remote players, the wind-streak rate, and
 * the cape cloth's gravity and wind while gliding. It also checks that the cape's own cloth values
 * return afterwards and that WindLines turns the streaks off. Tilt is read through
 * Example.Host.Tilt.
 */
using Skysail;
using UnityEngine;
using Xunit;
using static Tests.World;

namespace Tests;

public class LookTests
{
    [Fact]
    public void GlidingTiltsTheHipsStreamsWindAndBlowsTheCape()
    {
        var h = Fresh();
        var log = Mark();
        Assert.NotNull(h.Local.GetComponent<GlideView>());
        Assert.NotNull(h.Remote.GetComponent<GlideView>());
        Do("equip Skysail_WolfPelt\nup 30\njump\nwait 0.25");
        // A quarter second in, the tilt is partway up; a second later it settles at 45° for tier
        // 3.
        Assert.InRange(Example.Host.Tilt(h.Local), 5f, 40f);
        Do("wait 1");
        Assert.Equal(45f, Example.Host.Tilt(h.Local), 1);
        // Forward, about the player's right axis.
        var hips = Utils.FindChild(h.Local.transform, "Hips");
        Assert.Equal(45f, Vector3.Angle(hips.up, h.Local.transform.up), 1);
        Assert.True(Vector3.Dot(hips.up, h.Local.transform.forward) > 0.5f);
        // Streaks are emitted at a rate of 10 while gliding.
        Assert.Equal(10f, h.WindRate);
        var s = h.Cloth.SerializeData;
        var dir = new Vector3(s.gravityDirection.x, s.gravityDirection.y, s.gravityDirection.z);
        // The cloth's gravity is tipped 0.6 · 90 = 54° from straight down, toward the player's
        // back.
        Assert.Equal(0.6f * 90f, Vector3.Angle(Vector3.down, dir), 1);
        Assert.True(Vector3.Dot(dir, -h.Local.transform.forward) > 0.5f);
        Assert.Equal((1.5f, 1f, 1.5f, 0.5f), (s.wind.influence, s.wind.turbulence, s.wind.frequency, s.wind.movingWind));
        Do("wait 1");
        Assert.Contains("[glide] pose put on before the cloth", log());
        // Unequipping closes the glide, and re-equipping does not reopen it, so tilt and streaks
        // are back at zero.
        Do("equip none\nequip Skysail_WolfPelt\nwait 0.1");
        Assert.Equal(0f, Example.Host.Tilt(h.Local), 1);
        Assert.Equal(0f, h.WindRate);
    }

    [Fact]
    public void TheCapesOwnValuesComeBackAfterTheGlide()
    {
        var h = Fresh();
        Do("equip Skysail_DeerHide");
        var s = h.Cloth.SerializeData;
        // The cape's own values are set before the glide so the test can see they come back
        // afterwards.
        s.gravity = 2; s.wind.turbulence = 0.3f; s.wind.frequency = 0.7f; s.wind.movingWind = 0.1f;
        Do("up 30\njump\nwait 1");
        Assert.Equal(1.5f, s.wind.influence);
        Do("jump\nwait 0.2");
        // After closing, the set values, a straight-down gravity and an influence of 1 are all
        // back.
        Assert.Equal((2f, 0.3f, 0.7f, 0.1f, -1f, 1f), (s.gravity, s.wind.turbulence, s.wind.frequency, s.wind.movingWind, s.gravityDirection.y, s.wind.influence));
    }

    [Fact]
    public void OtherPlayersTiltByTheirTier()
    {
        var h = Fresh();
        // A remote player at tier 3 tilts 45° and at tier 1 tilts 35°. Tier 0 returns them
        // upright.
        Do("remote 3\nwait 0.8");
        Assert.Equal(45f, Example.Host.Tilt(h.Remote), 1);
        Do("remote 1\nwait 0.8");
        Assert.Equal(35f, Example.Host.Tilt(h.Remote), 1);
        Do("remote 0\nwait 0.3");
        Assert.Equal(0f, Example.Host.Tilt(h.Remote), 1);
    }

    [Fact]
    public void NoStreaksWhenWindLinesIsOff()
    {
        var h = Fresh();
        // The setting is restored in finally so later tests run with streaks on.
        Plugin.WindLines.Value = false;
        try
        {
            Do("equip Skysail_WolfPelt\nup 30\njump\nwait 1");
            Assert.Equal(3, Glide);
            Assert.Equal(0f, h.WindRate);
        }
        finally { Plugin.WindLines.Value = true; }
    }
}
