/*
 * Adds a gliding sail for the local player through Harmony patches on Player and Character. Each
 * Update, the sail opens when jump is pressed in midair with a sail tier equipped and with enough
 * height and stamina. While the sail is open, Update checks for a list of close conditions and
 * drains stamina. FixedUpdate replaces the rigidbody velocity with one eased toward a target built
 * from the tier's forward speed, descent and turn rate, and keeps lifting the fall-start height.
 * The static OpenTier (0 means closed) is shared by both classes and mirrored into the player's
 * ZDO. GlideGuard blocks movement input while the sail is open and can soften the first fall after
 * certain closes.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Skysail
{
    [HarmonyPatch]
    internal static class Flight
    {
        /// <summary>
        /// Reflection handles for members reached by name; each may be null, and every use checks
        /// for that before calling.
        /// </summary>
        private static readonly FieldInfo ShoulderF = AccessTools.Field(typeof(Humanoid), "m_shoulderItem");
        private static readonly FieldInfo AirF = AccessTools.Field(typeof(Character), "m_maxAirAltitude");
        private static readonly MethodInfo TakeInputM = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// Set to the open tier, or 0 on close, and written only when this client owns the player's
        /// ZDO.
        /// </summary>
        internal const string ZdoKey = "Skysail_glide";
        /// <summary>
        /// Index into Sails.Tiers while gliding; 0 means no sail is open.
        /// </summary>
        internal static int OpenTier;
        /// <summary>
        /// _dir is the flattened unit heading and _vel the eased velocity, both carried between
        /// physics steps.
        /// </summary>
        private static Vector3 _dir = Vector3.forward, _vel;
        /// <summary>
        /// The grace windows of 0.2 s and 0.3 s are measured from this time, so a glide cannot end
        /// as "landed" or "closed" right after opening.
        /// </summary>
        private static float _openedAt;
        /// <summary>
        /// Cached layer mask; 0 means it has not been built yet.
        /// </summary>
        private static int _ground;

        private static ItemDrop.ItemData ShoulderItem(Player p)
            => ShoulderF != null ? ShoulderF.GetValue(p) as ItemDrop.ItemData : null;

        /// <summary>Moves the fall start to the current height, so no fall damage builds up.</summary>
        private static void ResetFall(Player p)
        {
            if (AirF != null) AirF.SetValue(p, p.transform.position.y);
        }

        internal static int Equipped(Player p) => p == null ? 0 : Sails.TierOf(ShoulderItem(p));

        /// <summary>Asks the player's TakeInput; any failure counts as input allowed.</summary>
        private static bool CanInput(Player p)
        {
            // A missing TakeInput method also counts as input allowed.
            try { return TakeInputM == null || (bool)TakeInputM.Invoke(p, null); }
            catch (Exception) { return true; }
        }

        private static bool JumpDown() => ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");

        private static int GroundMask()
        {
            if (_ground == 0)
                _ground = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            return _ground;
        }

        internal static float Height(Player p)
        {
            // The ray starts 0.3 m above the feet so it does not begin inside the ground, and the
            // offset is subtracted again: a hit at 5.3 m gives 5.0 m. No hit within 100 m returns
            // 100.
            if (Physics.Raycast(p.transform.position + Vector3.up * 0.3f, Vector3.down,
                    out RaycastHit hit, 100f, GroundMask(), QueryTriggerInteraction.Ignore))
                return hit.distance - 0.3f;
            return 100f;
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void PlayerUpdate(Player __instance)
        {
            // All glide state is static and belongs to the local character only.
            if (__instance != Player.m_localPlayer) return;
            Player p = __instance;
            int equipped = Equipped(p);

            try
            {
                // Close reasons are tested in order and the first match wins, so for example
                // "dead" outranks "landed".
                if (OpenTier > 0)
                {
                    string why = null;
                    if (equipped == 0) why = "sail taken off";
                    else if (p.IsDead()) why = "dead";
                    else if (p.IsOnGround() && Time.time - _openedAt > 0.3f) why = "landed";
                    else if (Time.time - _openedAt > 0.3f && Height(p) <= Plugin.LandHeight.Value) why = "landed";
                    else if (p.InWater()) why = "water";
                    else if (p.IsAttached()) why = "attached";
                    else if (p.GetStamina() <= 0f) why = "out of stamina";
                    else if (JumpDown() && CanInput(p) && Time.time - _openedAt > 0.2f) why = "closed";

                    // Returning here skips the stamina drain on the closing frame.
                    if (why != null) { Close(p, why); return; }
                    // Swapping to another sail item mid-glide changes the tier without closing the
                    // sail.
                    if (equipped != OpenTier) { OpenTier = equipped; SetZdo(p, equipped); }
                    // Tier stamina is a per-second rate; at 60 fps a rate of 6 drains about 0.1
                    // per frame.
                    p.UseStamina(Sails.Tiers[OpenTier].Stamina * Time.deltaTime);
                }
                else if (equipped > 0 && JumpDown() && CanInput(p) && !p.IsOnGround() &&
                         !p.InWater() && !p.IsAttached() && !p.IsDead())
                {
                    float h = Height(p);
                    // Opening too low only writes a debug line, with no message to the player.
                    if (h < Plugin.MinHeight.Value)
                    {
                        Plugin.Debug($"[glide] too low to open: {h:0.0} m (MinHeight {Plugin.MinHeight.Value})");
                        return;
                    }
                    if (p.GetStamina() < Plugin.MinStamina.Value)
                    {
                        if (Hud.instance != null) Hud.instance.StaminaBarEmptyFlash();
                        p.Message(MessageHud.MessageType.Center, "Not enough stamina to open the sail");
                        return;
                    }
                    Open(p, equipped, h);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Update: " + e.Message); }
        }

        private static void Open(Player p, int tier, float h)
        {
            OpenTier = tier;
            _openedAt = Time.time;
            var rb = p.GetComponent<Rigidbody>();
            // Starting from the current velocity lets the easing blend out of the fall instead of
            // snapping.
            _vel = rb != null ? rb.linearVelocity : Vector3.zero;
            var f = p.transform.forward;
            f.y = 0;
            // When facing almost straight up or down, the flattened forward is near zero, so world
            // forward is used instead.
            _dir = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            SetZdo(p, tier);
            Plugin.Debug($"[glide] open tier {tier} at {h:0.0} m above ground");
        }

        internal static void Close(Player p, string why)
        {
            // Closing twice is a no-op, so GlideGuard.Closed runs once per glide.
            if (OpenTier == 0) return;
            OpenTier = 0;
            // Resetting the fall start makes any later fall damage count from the height at
            // closing.
            if (p != null) { ResetFall(p); SetZdo(p, 0); }
            GlideGuard.Closed(why);
            Plugin.Debug("[glide] close: " + why);
        }

        private static void SetZdo(Player p, int tier)
        {
            var zn = p.GetComponent<ZNetView>();
            var z = zn != null ? zn.GetZDO() : null;
            if (z != null && zn.IsOwner()) z.Set(ZdoKey, tier);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        private static void PlayerFixedUpdate(Player __instance)
        {
            if (OpenTier == 0 || __instance != Player.m_localPlayer) return;
            Player p = __instance;
            var rb = p.GetComponent<Rigidbody>();
            if (rb == null) return;
            Tier t = Sails.Tiers[OpenTier];
            float dt = Time.fixedDeltaTime;
            if (GameCamera.instance != null)
            {
                Vector3 cf = GameCamera.instance.transform.forward;
                cf.y = 0;
                if (cf.sqrMagnitude > 0.01f)
                    _dir = Vector3.RotateTowards(_dir, cf.normalized, t.Turn * Mathf.Deg2Rad * dt, 0).normalized;
            }

            float fwd = t.Forward, desc = t.Descent;
            bool dive = ZInput.GetButton("Forward") || ZInput.GetJoyLeftStickY() < -0.5f;
            bool brake = ZInput.GetButton("Backward") || ZInput.GetJoyLeftStickY() > 0.5f;
            if (!CanInput(p)) { dive = brake = false; }
            // Dive multiplies forward speed by 1.35 and descent by 1.8; brake halves forward speed
            // and scales descent by 0.8.
            if (dive) { fwd *= 1.35f; desc *= 1.8f; }
            else if (brake) { fwd *= 0.5f; desc *= 0.8f; }

            // Below 2 m, Mathf.Max limits a negative descent to at most 1 m/s downward.
            if (Height(p) < 2f) desc = Mathf.Max(desc, -1f); // flare before touchdown

            Vector3 target = _dir * fwd + Vector3.up * desc;
            // Frame-rate independent easing: with dt 0.02, k is about 0.049, so _vel moves about
            // 5% toward the target per step.
            float k = 1f - Mathf.Exp(-2.5f * dt);
            _vel = Vector3.Lerp(_vel, target, k);

            // The velocity is overwritten every physics step, and the fall start is reset every
            // step, so no fall damage builds up while gliding.
            rb.linearVelocity = _vel;
            ResetFall(p);
            rb.MoveRotation(Quaternion.LookRotation(_dir, Vector3.up));
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        [HarmonyPrefix]
        private static void PlayerDestroy(Player __instance)
        {
            // Clears the state without calling Close, so there is no ZDO write and no soft fall.
            if (__instance == Player.m_localPlayer) OpenTier = 0;
        }
    }

    /// <summary>Close-out fixup: control lock and one soft fall. Never alters OpenTier.</summary>
    [HarmonyPatch]
    internal static class GlideGuard
    {
        /// <summary>
        /// Set by Closed and cleared by the first fall hit or by settling on ground or in water.
        /// </summary>
        internal static bool SoftFall;
        /// <summary>
        /// -1 means no contact with ground or water has been seen yet.
        /// </summary>
        private static float _groundSince = -1f;

        [HarmonyPatch(typeof(Player), "SetControls")]
        [HarmonyPrefix]
        private static void Controls(Player __instance, ref Vector3 movedir,
            ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // While a sail is open, the movement, crouch, run, auto-run and dodge inputs are
            // zeroed before SetControls uses them.
            if (__instance != Player.m_localPlayer || Flight.OpenTier == 0) return;
            movedir = Vector3.zero;
            crouch = run = autoRun = dodge = false;
        }

        internal static void Closed(string why)
        {
            // Only "sail taken off", "out of stamina" and "closed" arm the soft fall; the other
            // reasons end on the ground, in water, attached or dead.
            if (why == "landed" || why == "water" || why == "attached" || why == "dead") return;
            SoftFall = true;
            _groundSince = -1f;
        }

        /// <summary>Scales the first fall damage after the sail was closed in the air.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static void Damage(Character __instance, HitData hit)
        {
            if (!SoftFall || hit == null || __instance != Player.m_localPlayer ||
                hit.m_hitType != HitData.HitType.Fall) return;
            float before = hit.m_damage.m_damage;
            // A SoftFallShare of 0.25 turns 40 fall damage into 10; the soft fall is spent on this
            // single hit.
            hit.m_damage.m_damage *= Plugin.SoftFallShare.Value;
            SoftFall = false;
            Plugin.Debug($"[glide] fall after the sail: {before:0} -> {hit.m_damage.m_damage:0} damage");
        }

        /// <summary>The soft fall ends once the player has stayed on the ground or in water for a moment.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Tick(Player __instance)
        {
            // Waits until the sail is closed before counting ground time.
            if (!SoftFall || __instance != Player.m_localPlayer || Flight.OpenTier > 0) return;
            // Leaving ground or water restarts the count, so the player must stay down for more
            // than 0.3 s in a row.
            if (!__instance.IsOnGround() && !__instance.InWater()) { _groundSince = -1f; return; }
            if (_groundSince < 0f) { _groundSince = Time.time; return; }
            if (Time.time - _groundSince > 0.3f) { SoftFall = false; Plugin.Debug("[glide] landed, soft fall over"); }
        }
    }
}
