using System.Collections.Generic;
using HarmonyLib;
using MagicaCloth2;
using Unity.Mathematics;
using UnityEngine;

namespace Skysail;

/// <summary>Push a cape's cloth gravity away from the way the player is facing while gliding, so the cape streams out behind them instead of hanging straight down. PlayerClothWindShelter.Update owns the cloth's gravity and wind every frame, so we re-apply ours right after it while the glide weight is above zero. Once the weight is back to zero the cape's own gravity and wind are put back. We key on whatever direction the game set as "straight down", so this works whether or not a relaxed cape pose is up.</summary>
[HarmonyPatch]
internal static class CapeWind
{
    /// <summary>
    /// The cape's own settings, captured on the first gliding frame and put back once the glide
    /// ends.
    /// </summary>
    private class Orig
    {
        public float g;
        public float turb;
        public float freq;
        public float moving;
        public float3 dir;
    }
    /// <summary>
    /// One entry per cloth, present only while its glide weight is above zero; removing it on
    /// restore lets the next glide capture afresh.
    /// </summary>
    private static readonly Dictionary<MagicaCloth, Orig> _orig = new();

    [HarmonyPostfix, HarmonyPatch(typeof(PlayerClothWindShelter), "Update")]
    private static void After(Player ___m_player, MagicaCloth ___m_cloth)
    {
        var player = ___m_player;
        var cloth = ___m_cloth;
        if (player == null || cloth == null) return;

        var view = player.GetComponent<GlideView>();
        var w = view != null ? view.Weight : 0f;

        _orig.TryGetValue(cloth, out var orig);
        var s = cloth.SerializeData;

        if (w <= 0f)
        {
            // Nothing was captured, so this cape was never changed and there is nothing to put
            // back.
            if (orig == null) return;
            s.gravity = orig.g;
            s.gravityDirection = orig.dir;
            s.wind.turbulence = orig.turb;
            s.wind.frequency = orig.freq;
            s.wind.movingWind = orig.moving;
            // Edits to SerializeData do not reach the running cloth until this is called.
            cloth.SetParameterChange();
            _orig.Remove(cloth);
            return;
        }

        if (orig == null)
        {
            // Captured only once per glide, before any blending. Later frames hold our blended
            // values, so capturing again would blend from those.
            orig = new Orig { g = s.gravity, dir = s.gravityDirection, turb = s.wind.turbulence, freq = s.wind.frequency, moving = s.wind.movingWind };
            _orig[cloth] = orig;
            Plugin.Debug($"[cape] cloth {cloth.name}: gravity {orig.g:0.##}, wind {s.wind.influence:0.##}, turbulence {orig.turb:0.##}, frequency {orig.freq:0.##}, moving wind {orig.moving:0.##}, damping {s.damping.value:0.###}");
        }

        // The direction the game treats as straight down (normally toward the player's feet; elsewhere whatever a relaxed pose was set to)
        var gd = new Vector3(orig.dir.x, orig.dir.y, orig.dir.z);
        // A near-zero direction cannot be normalized, so plain down is used instead.
        if (gd.sqrMagnitude < 0.01f) gd = Vector3.down;

        // Blend the game's gravity toward the player's back (like a cloak in the wind), weighted by how far along the glide is
        var back = -player.transform.forward;
        // The blend is CapeStream × weight, and Slerp clamps it to 0..1. With CapeStream 0.8 at
        // half glide (w 0.5), gravity turns 40% of the way toward the player's back.
        var dir = Vector3.Slerp(gd.normalized, back, Plugin.CapeStream.Value * w).normalized;
        s.gravityDirection = new float3(dir.x, dir.y, dir.z);
        // At full glide this is the cape's own gravity times CapeGravity; 5 × 0.5 gives 2.5.
        s.gravity = Mathf.Lerp(orig.g, orig.g * Plugin.CapeGravity.Value, w);

        // Ramp up the wind and turbulence so the cape gets more of a flutter, and let them settle back to their own when landed
        s.wind.influence = Mathf.Lerp(s.wind.influence, Plugin.CapeFlutter.Value, w);
        s.wind.turbulence = Mathf.Lerp(orig.turb, Plugin.CapeTurbulence.Value, w);
        s.wind.frequency = Mathf.Lerp(orig.freq, Plugin.CapeFrequency.Value, w);
        s.wind.movingWind = Mathf.Lerp(orig.moving, Plugin.CapeMovingWind.Value, w);
        cloth.SetParameterChange();
    }
}
