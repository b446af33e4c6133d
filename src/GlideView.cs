using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Skysail
{
    // The glide pose: the hips of a gliding character are tilted forward, eased in as the
    // sail opens, and after a while in the air the current pose is held. It is applied
    // before MagicaCloth2's simulation, so the cape follows it, and again from LateUpdate
    // when that did not happen this frame or something changed the hips since.
    [HarmonyLib.HarmonyPatch]
    internal static class GlideHook
    {
        /// <summary>
        /// Every player, local or remote, gets one GlideView.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), "Awake"), HarmonyLib.HarmonyPostfix]
        static void PlayerAwake(Player __instance)
        {
            if (__instance.GetComponent<GlideView>() == null)
                __instance.gameObject.AddComponent<GlideView>();
        }
    }

    internal class GlideView : MonoBehaviour
    {
        // Extra turns per bone on top of the held pose, "Bone=x,y,z;Bone=x,y,z"; empty for none
        const string PoseTurns = "";
        const float HoldAfter = 1.0f;   // seconds in the air before the pose is held

        Player _p;
        ZNetView _nv;
        Animator _anim;
        Transform _hips;
        Transform[] _bones;
        Quaternion[] _pose;
        int _tier;
        float _next, _open, _airT, _glideT;
        WindLines _wind;
        bool _held;
        Quaternion[] _off;
        string _offFrom = null;

        /// <summary>
        /// SmoothStep eases the opening: _open 0.25 gives 0.156, and 0.5 gives 0.5.
        /// </summary>
        internal float Weight { get { return _tier > 0 ? Mathf.SmoothStep(0, 1, _open) : 0; } }

        void ReadOffsets()
        {
            string spec = PoseTurns;
            // Parsed again only when the spec or the bone count changes.
            if (_off != null && _offFrom == spec && _off.Length == _bones.Length) return;
            _offFrom = spec;
            var map = new Dictionary<string, Quaternion>();
            foreach (var part in spec.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Skips parts with no "=" or an empty name, including the single empty part of an
                // empty spec.
                if (eq <= 0) continue;
                var v = part.Substring(eq + 1).Split(',');
                if (v.Length != 3 || !float.TryParse(v[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !float.TryParse(v[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    || !float.TryParse(v[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) { Plugin.Log.LogWarning("PoseTurns: can't read '" + part + "'"); continue; }
                // Euler angles in degrees. A later entry for the same bone name replaces an
                // earlier one.
                map[part.Substring(0, eq).Trim()] = Quaternion.Euler(x, y, z);
            }
            _off = new Quaternion[_bones.Length];
            for (int i = 0; i < _bones.Length; i++)
                _off[i] = _bones[i] != null && map.TryGetValue(_bones[i].name, out var q) ? q : Quaternion.identity;
            if (map.Count > 0) Plugin.Debug("[glide] pose turns: " + spec);
        }

        void Awake() { _p = GetComponent<Player>(); _nv = GetComponent<ZNetView>(); }

        void Update()
        {
            // the local player's own tier directly, other players' from their ZDO
            int tier;
            if (_p == Player.m_localPlayer) tier = Flight.OpenTier;
            else
            {
                // Remote players' ZDOs are polled every 0.2 s rather than every frame.
                if (Time.time < _next) return;
                _next = Time.time + 0.2f;
                var z = _nv != null ? _nv.GetZDO() : null;
                tier = z != null ? z.GetInt(Flight.ZdoKey, 0) : 0;
            }
            tier = Mathf.Clamp(tier, 0, Sails.Count);
            // Only a change of tier acts here. Switching between two nonzero tiers also restarts
            // the ease-in.
            if (tier == _tier) return;
            _tier = tier;
            if (tier == 0) Release();
            else { _open = 0; _glideT = 0; }
        }

        bool Find()
        {
            if (_anim == null) _anim = GetComponentInChildren<Animator>();
            if (_hips == null)
            {
                _hips = Utils.FindChild(transform, "Hips");
                // Includes the hips themselves and inactive children, taken once when the hips are
                // first found.
                if (_hips != null) _bones = _hips.GetComponentsInChildren<Transform>(true);
            }
            return _anim != null && _hips != null;
        }

        void Release()
        {
            if (_wind != null) _wind.Set(0);
            _held = false;
            Active.Remove(this);
        }
        void OnDestroy() { Release(); }

        static readonly List<GlideView> Active = new List<GlideView>();
        static bool _hooked;
        int _preCount, _lateCount;

        // MagicaCloth2 calls this before its cloth simulation: pose every active character
        // first, so the cloth simulates against the posed bones.
        static void PreSimulation()
        {
            // Runs backwards so that RemoveAt does not skip the next entry.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var g = Active[i];
                if (g == null) { Active.RemoveAt(i); continue; }
                if (g._tier <= 0 || !g.Find()) continue;
                g.ApplyPose();
                g._preCount++;
            }
        }

        void ApplyPose()
        {
            // Once the character has been in the air for HoldAfter seconds, the current
            // pose is stored and kept from then on.
            if (!_held && HoldAfter >= 0)
            {
                // The local player counts time off the ground, which resets on landing. Others
                // count time since their tier turned nonzero.
                float t = _p == Player.m_localPlayer ? _airT : _glideT;   // others: time since their glide began
                if (t >= HoldAfter)
                {
                    _pose = new Quaternion[_bones.Length];
                    for (int i = 0; i < _bones.Length; i++) _pose[i] = _bones[i] != null ? _bones[i].localRotation : Quaternion.identity;
                    _held = true;
                    Plugin.Debug("[glide] fall pose held, " + t.ToString("0.00") + " s after leaving the ground");
                }
            }
            if (_held)
            {
                ReadOffsets();
                // Held bones are overwritten every time, so the animator no longer moves them.
                for (int i = 0; i < _bones.Length; i++) if (_bones[i] != null) _bones[i].localRotation = _pose[i] * _off[i];
            }
            // tilt the hips about the character's right axis, eased in as the sail opens
            float w = Mathf.SmoothStep(0, 1, _open);
            // Applied in world space on top of the current hips rotation. A 30° tilt at _open 0.5
            // gives 15°.
            _hips.rotation = Quaternion.AngleAxis(Plugin.TiltFor(_tier) * w, transform.right) * _hips.rotation;
            _poseFrame = Time.frameCount;
            // Remembered so LateUpdate can tell whether the pose was applied this frame and
            // whether the hips were changed afterwards.
            _leftHips = _hips.localRotation;
        }

        int _poseFrame = -1;
        Quaternion _leftHips;

        void LateUpdate()
        {
            // hook MagicaCloth2's pre-simulation event once
            if (!_hooked) { _hooked = true; MagicaCloth2.MagicaManager.OnPreSimulation += PreSimulation; }
            float dt = Time.deltaTime;

            if (_p == Player.m_localPlayer && _p.IsOnGround()) _airT = 0; else _airT += dt;
            if (_tier == 0 || !Find()) return;
            // The counters restart each time the character joins the active list.
            if (!Active.Contains(this)) { Active.Add(this); _preCount = _lateCount = 0; }
            _glideT += dt;
            // At a rate of 2 per second, the sail opens from 0 to 1 in 0.5 s.
            _open = Mathf.MoveTowards(_open, 1, dt * 2);

            // pose again if PreSimulation has not this frame, or the hips changed since
            if (_poseFrame != Time.frameCount || _hips.localRotation != _leftHips) { ApplyPose(); _lateCount++; }
            // True on exactly one frame, the one where _glideT crosses 2 s.
            if (_glideT > 2 && _glideT - dt <= 2) Plugin.Debug("[glide] pose put on before the cloth " + _preCount + " times, after it " + _lateCount + " times (first 2 s)");

            if (Plugin.WindLines.Value)
            {
                if (_wind == null) _wind = WindLines.On(transform);
                _wind.Set(_tier);
            }
            else if (_wind != null) _wind.Set(0);
        }
    }
}
