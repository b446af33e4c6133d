/*
 * Gives each player one holder with two particle systems, one beside each arm, that stay idle
 * until Set is called. Set drives emission and streak life from a tier value, starting the systems
 * above zero and letting them run out at zero or below.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Skysail;

// Short bright dashes of air streaming past while gliding, using the game's
// own wind particle material where one can be found.
internal class WindLines : MonoBehaviour
{
    private ParticleSystem[] _ps = new ParticleSystem[2];
    private static Material _mat;
    /// <summary>
    /// Set after the first search, so the scene scan runs only once and every instance shares its
    /// result, even a failed one.
    /// </summary>
    private static bool _looked;

    /// <summary>
    /// Reuses a WindLines already under the player, inactive ones included, so repeated calls never
    /// stack holders.
    /// </summary>
    internal static WindLines On(Transform player) {
        var w = player.GetComponentInChildren<WindLines>(true);
        if (w != null) return w;
        var holder = new GameObject("Skysail_WindLines");
        holder.transform.SetParent(player, false);
        holder.transform.localPosition = new Vector3(0, 1f, 0);
        w = holder.AddComponent<WindLines>();
        w.Build();
        return w;
    }

    private static Material FindMaterial() {
        if (_looked) return _mat;
        _looked = true;
        Material fallback = null;
        foreach (var r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>()) {
            var m = r.sharedMaterial;
            if (m == null || m.shader == null) continue;
            var n = (r.gameObject.name + " " + m.name).ToLowerInvariant();
            // A name mentioning wind but not leaves wins outright. Otherwise the first
            // particle-shader material is used, and failing both a plain Sprites/Default one is
            // made.
            if (n.Contains("wind") && !n.Contains("leaf") && !n.Contains("leaves")) { _mat = m; break; }
            if (fallback == null && m.shader.name.ToLowerInvariant().Contains("particle")) fallback = m;
        }
        if (_mat == null) _mat = fallback;
        Plugin.Debug("[wind] streak material: " + (_mat != null ? _mat.name + " (" + _mat.shader.name + ")" : "none, using a plain one"));
        if (_mat == null) _mat = new Material(Shader.Find("Sprites/Default"));
        return _mat;
    }

    private void Build() {
        // one system either side, so there are streaks past both arms
        for (var i = 0; i < 2; i++) {
            var go = new GameObject(i == 0 ? "left" : "right");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(i == 0 ? -0.6f : 0.6f, 0f, 0f);
            _ps[i] = Side(go);
        }
    }

    private static ParticleSystem Side(GameObject go) {
            var ps = go.AddComponent<ParticleSystem>();
            // Halted and cleared at once; with emission zeroed below, nothing shows until Set
            // gives a positive tier.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
            // All motion comes from the local-space velocity module, so streaks trail behind
            // whichever way the player faces.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.025f);
            main.startColor = new Color(1f, 1f, 1f, 0.55f);
            main.maxParticles = 70;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // a tall thin box beside the player
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.35f, 1.5f, 0.6f);
            // drift hard backwards, with a little up and down
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(-1f, 1f);
            vel.z = new ParticleSystem.MinMaxCurve(-16f, -11f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.6f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // a short stretched bar rather than a round puff
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Stretch;
            rend.velocityScale = 0.09f;
            rend.lengthScale = 2f;
            rend.sharedMaterial = FindMaterial();
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return ps;
    }

    internal void Set(float tier) {
        foreach (var ps in _ps) {
            if (ps == null) continue;
            var em = ps.emission;
            // tier 1 is a small ripple, higher tiers really stream
            em.rateOverTime = tier <= 0 ? 0f : 2f + (tier - 1f) * 4f;
            var main = ps.main;
            // Tier 1 draws lifetimes from 0.145–0.23 s and tier 6 from 0.27–0.38 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f + 0.025f * tier, 0.20f + 0.030f * tier);
            // The isPlaying checks stop repeated calls from restarting a running system, and
            // StopEmitting lets streaks in the air finish.
            if (tier > 0 && !ps.isPlaying) ps.Play();
            if (tier <= 0 && ps.isPlaying) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        }
    }
}
