/*
 * Watches the local player through a postfix on Player.Update. Once ExportPoses is on and the
 * player has stood still on the ground for 3 s, it clears that setting and starts the coroutine
 * Run on the player. Run takes a list of the enabled skinned renderers, snaps a standing pose,
 * then plays each Emotes value in turn and snaps vertex positions at set times. It finishes by
 * writing one JSON file that holds each part's UVs, triangles, texture and colour plus all the
 * pose frames. Moving more than half a metre or dying aborts the run and turns the setting back
 * on, so it retries later. _running and _runner keep a second run from starting while one is still
 * live.
 */
using System.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Skysail
{
    // Plays every emote once (while standing still), snapshots the meshes in each pose, and writes
    // the meshes with their textures once, for the editor's pose picker. Turns itself off once it has run.
    [HarmonyPatch]
    internal static class PoseExport
    {
        /// <summary>
        /// Time the player became still, or -1 while the player is not still.
        /// </summary>
        private static float _stillSince = -1f;
        private static bool _running;
        /// <summary>
        /// The player of the run. It reads as null once that player is destroyed (death, logout),
        /// which also ends the coroutine, so a new run may start.
        /// </summary>
        private static Player _runner;

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            // Returns for players other than the local one, while a run is live and its player
            // still exists, and while the setting is off.
            if (__instance != Player.m_localPlayer || (_running && _runner != null) || !Plugin.ExportPoses.Value)
                return;
            Player p = __instance;
            Rigidbody body = p.GetComponent<Rigidbody>();
            // The player counts as still under 0.1 m/s on the ground, not attached and not in
            // water.
            bool ok = p.IsOnGround() && !p.IsAttached() && !p.InWater() && body != null
                && body.linearVelocity.magnitude < 0.1f;
            if (!ok)
            {
                _stillSince = -1f;
                return;
            }
            // The first still frame only records the time, and the 3 s count starts from there.
            if (_stillSince < 0f)
            {
                _stillSince = Time.time;
                return;
            }
            if (Time.time - _stillSince < 3f)
                return;
            // The setting is cleared before the run so it does not start again. Run turns it back
            // on if the player moves.
            Plugin.ExportPoses.Value = false;
            _running = true;
            _runner = p;
            // The next run waits its own three seconds.
            _stillSince = -1f;
            p.Message(MessageHud.MessageType.Center, "Skysail: saving the emote poses, stand still...", 0, null);
            p.StartCoroutine(Run(p));
        }

        // Invariant culture: a comma as decimal point corrupts the JSON.
        private static string F(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }

        // Every mesh baked in the player's local space.
        private static void Snap(StringBuilder sb, string name, List<SkinnedMeshRenderer> sks, Transform root, ref int count)
        {
            // Baked vertices are in the renderer's space. Multiplying by the renderer's
            // localToWorld and then by the root's worldToLocal gives player-local positions, so
            // frames match wherever the player stands.
            Matrix4x4 fromW = root.worldToLocalMatrix;
            // count doubles as the frame total and as the flag for the comma between frames.
            if (count > 0)
                sb.Append(",");
            sb.Append("{\"name\":\"").Append(name).Append("\",\"v\":[");
            for (int i = 0; i < sks.Count; i++)
            {
                SkinnedMeshRenderer sk = sks[i];
                if (i > 0)
                    sb.Append(",");
                sb.Append("[");
                // A destroyed renderer writes an empty array, which keeps each array at the same
                // index as its part.
                if (sk != null)
                {
                    Mesh m = new Mesh();
                    sk.BakeMesh(m, true);
                    Matrix4x4 to = fromW * sk.transform.localToWorldMatrix;
                    Vector3[] v = m.vertices;
                    for (int k = 0; k < v.Length; k++)
                    {
                        Vector3 p = to.MultiplyPoint3x4(v[k]);
                        if (k > 0)
                            sb.Append(",");
                        sb.Append(F(p.x)).Append(",").Append(F(p.y)).Append(",").Append(F(p.z));
                    }
                    // Each temporary mesh is destroyed right after it is read, so snaps do not
                    // pile up meshes.
                    UnityEngine.Object.Destroy(m);
                }
                sb.Append("]");
            }
            sb.Append("]}");
            count++;
        }

        private static IEnumerator Run(Player p)
        {
            Transform root = p.transform;

            // Both are looked up by reflection. When DoEmote is missing, the emote starts through
            // StartEmote with the lower-cased enum name instead.
            MethodInfo doEmote = AccessTools.Method(typeof(Emote), "DoEmote");
            MethodInfo stopEmote = AccessTools.Method(typeof(Character), "StopEmote");

            // Reference point for the movement check during the emotes.
            Vector3 start = root.position;
            var sks = new List<SkinnedMeshRenderer>();
            // Disabled renderers and those without a mesh are left out. The list is fixed here, so
            // every frame and every part share one order.
            foreach (SkinnedMeshRenderer sk in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                if (sk.enabled && sk.sharedMesh != null)
                    sks.Add(sk);

            StringBuilder frames = new StringBuilder();
            int n = 0;
            bool moved = false;
            // The standing pose is frame 0.
            Snap(frames, "stand", sks, root, ref n);

            foreach (object emote in System.Enum.GetValues(typeof(Emotes)))
            {
                string name = emote.ToString();
                bool oneShot = true;
                var fi = typeof(Emotes).GetField(name);
                // OneShot comes from the Emote attribute on the enum field. An emote without that
                // attribute counts as one-shot.
                var attrs = fi != null ? fi.GetCustomAttributes(typeof(Emote), false) : new object[0];
                if (attrs.Length > 0)
                    oneShot = ((Emote)attrs[0]).OneShot;
                // An emote that throws is logged, gets no frame, and is skipped without the 0.6 s
                // pause.
                try
                {
                    if (doEmote != null)
                        doEmote.Invoke(null, new object[] { emote });
                    else
                        p.StartEmote(name.ToLower(), oneShot);
                }
                catch (System.Exception e)
                {
                    Plugin.Debug("[poses] " + name + ": " + e.Message);
                    continue;
                }

                // One-shot emotes are snapped at a few moments, looping ones once.
                float[] times = oneShot ? new float[] { 0.5f, 1f, 1.6f } : new float[] { 1.8f };
                // Times are measured from this start. A one-shot emote gives frames named like
                // "Name 0.5s", "Name 1.0s" and "Name 1.6s"; a looping emote gives one frame named
                // "Name".
                float t0 = Time.time;
                foreach (float tm in times)
                {
                    while (Time.time - t0 < tm)
                        yield return null;
                    // A squared distance over 0.25 means the player moved more than 0.5 m, and
                    // that ends the whole run.
                    if ((root.position - start).sqrMagnitude > 0.25f || p.IsDead())
                    {
                        moved = true;
                        break;
                    }
                    Snap(frames, oneShot ? name + " " + tm.ToString("0.0", CultureInfo.InvariantCulture) + "s" : name, sks, root, ref n);
                }
                // The emote is stopped before the next one starts, and on abort as well.
                if (stopEmote != null)
                    stopEmote.Invoke(p, null);
                if (moved)
                    break;
                // A 0.6 s pause between emotes.
                float t1 = Time.time;
                while (Time.time - t1 < 0.6f)
                    yield return null;
            }
            // Cleared before writing, so a new run can start once this one is over.
            _running = false;

            if (moved)
            {
                p.Message(MessageHud.MessageType.Center, "Skysail: you moved, the poses were not saved", 0, null);
                // Turns the setting back on, so another 3 s of standing still starts a fresh run.
                Plugin.ExportPoses.Value = true;
                yield break;
            }
            // The parts come first, each once with its name, uv, triangles "t", and an optional
            // "tex" and "col". The collected frames follow under "poses".
            StringBuilder sb = new StringBuilder("{\"parts\":[");
            var texCache = new Dictionary<Texture, string>();
            for (int i = 0; i < sks.Count; i++)
            {
                SkinnedMeshRenderer sk = sks[i];
                if (i > 0)
                    sb.Append(",");
                // UVs and triangles are written once per part. Poses carry only vertex positions,
                // in the same order.
                // A renderer destroyed during the emotes writes a part with no uv or triangles.
                Mesh m = new Mesh();
                // UVs and triangles are read from a fresh bake after the emotes.
                if (sk != null)
                    sk.BakeMesh(m, true);
                Vector2[] uv = m.uv;
                int[] tris = m.triangles;
                Object.Destroy(m);
                sb.Append("{\"name\":\"").Append(sk != null ? sk.name : "?").Append("\",\"uv\":[");
                for (int k = 0; k < uv.Length; k++)
                {
                    if (k > 0)
                        sb.Append(",");
                    sb.Append(F(uv[k].x)).Append(",").Append(F(uv[k].y));
                }
                sb.Append("],\"t\":[");
                for (int k = 0; k < tris.Length; k++)
                {
                    if (k > 0)
                        sb.Append(",");
                    sb.Append(tris[k]);
                }
                sb.Append("]");
                Material sm = sk != null ? sk.sharedMaterial : null;
                Texture tex = sm != null && sm.HasProperty("_MainTex") ? sm.mainTexture : null;
                if (tex != null)
                {
                    // A texture shared by several parts is encoded only once. A null result is
                    // cached too, and those parts then get no "tex".
                    if (!texCache.TryGetValue(tex, out string tb))
                        texCache[tex] = tb = Exporter.Png(tex, 512);
                    if (tb != null)
                        sb.Append(",\"tex\":\"").Append(tb).Append("\"");
                }
                // The untextured parts take their colour by multiplication: keep it.
                if (sm != null && sm.HasProperty("_Color"))
                {
                    Color c = sm.color;
                    sb.Append(",\"col\":[").Append(F(c.r)).Append(",").Append(F(c.g)).Append(",").Append(F(c.b)).Append("]");
                }
                sb.Append("}");
            }
            sb.Append("],\"poses\":[").Append(frames.ToString()).Append("]}");

            // CreateDirectory does nothing if the folder exists, and WriteAllText replaces any
            // earlier poses.json.
            string dir = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Skysail_editor");
            Directory.CreateDirectory(dir);
            string file = System.IO.Path.Combine(dir, "poses.json");
            File.WriteAllText(file, sb.ToString());
            // n includes the standing frame.
            Plugin.Log.LogInfo("[poses] " + n + " poses saved to " + file);
            p.Message(MessageHud.MessageType.Center, "Skysail: " + n + " poses saved for the pose picker", 0, null);
        }
    }
}
