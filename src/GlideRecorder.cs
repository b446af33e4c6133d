/*
 * A Harmony postfix on Player.Update decides when to record, and a coroutine started on that
 * player does the recording. The coroutine first collects the cape renderers, any MagicaCloth
 * component with a custom mesh for each, and a deduplicated bone list. It then samples frames into
 * one StringBuilder. Once the glide ends, it writes a header with the bones, UVs, triangles, skin
 * data and textures, followed by those frames. _running and _recorder stop a second recording from
 * starting while a live one runs. RecordGlide is switched off after a save attempt, but it stays
 * on after a too-short glide so that a later glide retries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Skysail
{
    // Records a glide to config/Skysail_editor/glide_rec.json once the local player has been
    // gliding for a moment: every other frame for up to four seconds, the bones and the cape
    // meshes relative to the player's root, plus the cape's skin data and texture.
    [HarmonyPatch]
    internal static class GlideRecorder
    {
        /// <summary>
        /// Set when a recording starts and cleared at its end or after a too-short glide; Tick only
        /// treats it as blocking while _recorder is still alive.
        /// </summary>
        static bool _running;
        /// <summary>
        /// The player recording. It reads as null once that player is destroyed (death, logout),
        /// which also ends the coroutine, so a new recording may start.
        /// </summary>
        static Player _recorder;

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        static void Tick(Player __instance)
        {
            // Only the local player is recorded, only when the RecordGlide setting is on, and
            // never while a recording whose player still exists is under way.
            if (__instance != Player.m_localPlayer || (_running && _recorder != null) || !Plugin.RecordGlide.Value) return;
            // A tier of 0 means no glide; resetting the start time makes the 0.3 s delay require
            // uninterrupted gliding.
            if (Flight.OpenTier == 0) { _glidingSince = -1; return; }
            if (_glidingSince < 0) { _glidingSince = Time.time; return; }
            // For example, with a glide starting at 10.0 s, the frame at 10.2 s still returns and
            // the first frame at or after 10.3 s starts the recording.
            if (Time.time - _glidingSince < 0.3f) return;

            // Set before the coroutine starts so the next Update call cannot start a second one.
            _running = true;
            _recorder = __instance;
            __instance.Message(MessageHud.MessageType.TopLeft, "Skysail: recording the glide...");
            __instance.StartCoroutine(Record(__instance));
        }

        /// <summary>
        /// Reads a private VisEquipment field; if the field is not found, CapeF is null and no cape
        /// parts are recorded.
        /// </summary>
        static readonly FieldInfo CapeF = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");

        /// <summary>
        /// -1 means no glide is being timed; otherwise it holds the Time.time of the glide's first
        /// frame.
        /// </summary>
        static float _glidingSince = -1;

        static IEnumerator Record(Player p)
        {
            var root = p.transform;
            // Captured at the start, so the header keeps this tier even if the sail tier changes
            // mid-recording.
            var tier = Flight.OpenTier;

            var eq = p.GetComponent<VisEquipment>();
            // Null when there is no VisEquipment, the field was not found, or its value is not a
            // List<GameObject>.
            var capes = eq != null && CapeF != null ? CapeF.GetValue(eq) as List<GameObject> : null;
            // The cape renderers, and a description of the cloth components driving them
            var rs = new List<SkinnedMeshRenderer>();
            var clothInfo = new StringBuilder();
            if (capes != null)
            {
                foreach (var go in capes)
                {
                    if (go == null) continue;
                    // Inactive children are included; renderers without a shared mesh are skipped
                    // because there is nothing to bake.
                    foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (sk.sharedMesh != null) rs.Add(sk);
                    // any plain Unity Cloth in there too
                    foreach (var cl in go.GetComponentsInChildren<UnityEngine.Cloth>(true))
                        clothInfo.Append(" cloth on ").Append(cl.name)
                            .Append(" (enabled ").Append(cl.enabled)
                            .Append(", stretch ").Append(F(cl.stretchingStiffness))
                            .Append(", bend ").Append(F(cl.bendingStiffness))
                            .Append(", damping ").Append(F(cl.damping))
                            .Append(", world velocity ").Append(F(cl.worldVelocityScale))
                            .Append(", world acceleration ").Append(F(cl.worldAccelerationScale))
                            .Append(", external ").Append(cl.externalAcceleration)
                            .Append(", random ").Append(cl.randomAcceleration)
                            .Append(")");
                }
            }
            var mcs = new List<MagicaCloth2.MagicaCloth>();
            if (capes != null) foreach (var go in capes) if (go != null) mcs.AddRange(go.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true));
            // Parallel to rs: slot ri holds the first MagicaCloth whose custom mesh for rs[ri] is
            // non-null, or null if there is none.
            var rsMc = new MagicaCloth2.MagicaCloth[rs.Count];
            for (int ri = 0; ri < rs.Count; ri++)
                foreach (var mc in mcs)
                {
                    Mesh cm = null;
                    // An exception here is treated the same as having no custom mesh for this
                    // renderer.
                    try { cm = mc.GetCustomMesh(rs[ri]); } catch (Exception) { }
                    if (cm == null) continue;
                    rsMc[ri] = mc;
                    List<Transform> cb = null;
                    try { cb = mc.GetCustomBones(rs[ri]); } catch (Exception) { }
                    clothInfo.Append(" magica on ").Append(rs[ri].name)
                        .Append(": renderer uses the cloth mesh ").Append(rs[ri].sharedMesh == cm)
                        .Append(", readable ").Append(cm.isReadable)
                        .Append(", ").Append(cm.vertexCount).Append(" vertices, renderer bones ")
                        .Append(rs[ri].bones != null ? rs[ri].bones.Length : -1)
                        .Append(", cloth bones ").Append(cb != null ? cb.Count : -1)
                        .Append(", root bone ").Append(rs[ri].rootBone != null ? rs[ri].rootBone.name : "none")
                        .Append(", write mode ").Append(mc.SerializeData.meshWriteMode)
                        .Append(", type ").Append(mc.SerializeData.clothType);
                    break;
                }
            Plugin.Log.LogInfo("[record] cape parts: " + rs.Count + (clothInfo.Length > 0 ? ";" + clothInfo : "; no Cloth component"));
            var bones = new List<Transform>();
            var seen = new HashSet<Transform>();
            // Collects each bone of every active skinned renderer plus each of its ancestors up
            // to, but not including, root; seen keeps each transform once, and its position in
            // bones is the index used by frames, parents and sb.
            foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (sk.bones == null) continue;
                foreach (var b in sk.bones)
                    for (var t = b; t != null && t != root; t = t.parent)
                        if (seen.Add(t)) bones.Add(t);
            }

            var frames = new StringBuilder();
            int n = 0;
            float t0 = Time.time;
            // Toggled every frame; with the continue below, only every second frame is sampled.
            bool flip = false;
            while (Time.time - t0 < 4f && Flight.OpenTier > 0)
            {
                // Resumes at the end of the frame, after that frame's animation and cloth updates,
                // so samples show the final pose.
                yield return new WaitForEndOfFrame();
                flip = !flip;
                if (flip) continue;  // every other frame
                // Read per sample because the player moves; all positions are written relative to
                // the root.
                var toRoot = root.worldToLocalMatrix;
                var rInv = Quaternion.Inverse(root.rotation);
                if (n > 0) frames.Append(",");
                frames.Append("{\"t\":").Append(F(Time.time - t0)).Append(",\"bones\":[");
                for (int i = 0; i < bones.Count; i++)
                {
                    var b = bones[i];
                    if (i > 0) frames.Append(",");
                    // A destroyed bone writes null, so the later entries keep their bone indices.
                    if (b == null) { frames.Append("null"); continue; }
                    // Each bone becomes seven numbers: position x,y,z in root space, then the
                    // rotation relative to the root as quaternion x,y,z,w.
                    var lp = toRoot.MultiplyPoint3x4(b.position);
                    var lr = rInv * b.rotation;
                    frames.Append("[").Append(F(lp.x)).Append(",").Append(F(lp.y)).Append(",").Append(F(lp.z))
                        .Append(",").Append(F(lr.x)).Append(",").Append(F(lr.y)).Append(",").Append(F(lr.z)).Append(",").Append(F(lr.w)).Append("]");
                }
                frames.Append("],\"cape\":[");
                for (int r = 0; r < rs.Count; r++)
                {
                    if (r > 0) frames.Append(",");
                    frames.Append("[");
                    var sk = rs[r];
                    // A null renderer still writes an empty array so that the cape indices stay
                    // aligned.
                    if (sk != null)
                    {
                        // BakeMesh gives the current skinned shape in the renderer's local space;
                        // m carries those vertices into root space.
                        var baked = new Mesh(); sk.BakeMesh(baked, true);
                        var m = toRoot * sk.transform.localToWorldMatrix;
                        var vs = baked.vertices;
                        for (int i = 0; i < vs.Length; i++)
                        {
                            var v = m.MultiplyPoint3x4(vs[i]);
                            if (i > 0) frames.Append(",");
                            frames.Append(F(v.x)).Append(",").Append(F(v.y)).Append(",").Append(F(v.z));
                        }
                        // A new Mesh is made per renderer per sample, so each one is destroyed
                        // right away.
                        UnityEngine.Object.Destroy(baked);
                    }
                    frames.Append("]");
                }
                // MagicaCloth2's custom mesh per cape, in our root's space
                frames.Append("],\"cm\":[");
                for (int r = 0; r < rs.Count; r++)
                {
                    if (r > 0) frames.Append(",");
                    frames.Append("[");
                    Mesh m2 = null;
                    // Stays empty when there is no matching component, the call throws, or the
                    // mesh is not readable.
                    if (rsMc[r] != null) { try { m2 = rsMc[r].GetCustomMesh(rs[r]); } catch (Exception) { } }
                    if (m2 != null && m2.isReadable)
                    {
                        var mw = toRoot * rs[r].transform.localToWorldMatrix;
                        var vs = m2.vertices;
                        for (int i = 0; i < vs.Length; i++)
                        {
                            var v = mw.MultiplyPoint3x4(vs[i]);
                            if (i > 0) frames.Append(",");
                            frames.Append(F(v.x)).Append(",").Append(F(v.y)).Append(",").Append(F(v.z));
                        }
                    }
                    frames.Append("]");
                }
                frames.Append("]}");
                n++;
            }
            // At 60 fps four seconds give about 120 samples; fewer than 10 means the glide ended
            // within roughly a third of a second. Nothing is saved and RecordGlide stays on.
            if (n < 10)
            {
                Plugin.Log.LogInfo("[record] only " + n + " frames: the glide was too short, waiting for a longer one");
                p.Message(MessageHud.MessageType.TopLeft, "Skysail: glide too short to record, glide a bit longer");
                _running = false;
                yield break;
            }

            var sb = new StringBuilder();
            // The header starts with the tier captured at the start and the tilt that tier maps
            // to.
            sb.Append("{\"tier\":").Append(tier).Append(",\"tilt\":").Append(F(Plugin.TiltFor(tier))).Append(",\"bones\":[");
            for (int i = 0; i < bones.Count; i++)
            {
                var b = bones[i];
                // A bone destroyed during the glide writes null, as in the frames.
                if (b == null) { sb.Append(i > 0 ? ",null" : "null"); continue; }
                // The parent is -1 when it is root or otherwise not in the list, since root is
                // never added.
                int par = b.parent != null ? bones.IndexOf(b.parent) : -1;
                if (i > 0) sb.Append(",");
                // Scale is read once, at the end, relative to the root.
                var sc = (root.worldToLocalMatrix * b.localToWorldMatrix).lossyScale;
                sb.Append("{\"n\":\"").Append(b.name).Append("\",\"p\":").Append(par)
                    .Append(",\"s\":[").Append(F(sc.x)).Append(",").Append(F(sc.y)).Append(",").Append(F(sc.z)).Append("]}");
            }
            sb.Append("],\"cape\":[");
            // Maps each texture to the name Exporter.Png returned, including null, so a shared or
            // failing texture is exported only once.
            var tex = new Dictionary<Texture, string>();
            for (int r = 0; r < rs.Count; r++)
            {
                var sk = rs[r];
                if (r > 0) sb.Append(",");
                // For a null renderer the empty mesh gives an empty uv and t array under the name
                // "?".
                var baked = new Mesh(); if (sk != null) sk.BakeMesh(baked, true);
                sb.Append("{\"name\":\"").Append(sk != null ? sk.name : "?")
                    .Append("\",\"cloth\":").Append(sk != null && sk.GetComponent<Cloth>() != null ? "true" : "false")
                    .Append(",\"uv\":[");
                // UVs and triangles come from the shape baked at the end of the recording.
                var uv = baked.uv;
                for (int i = 0; i < uv.Length; i++) { if (i > 0) sb.Append(","); sb.Append(F(uv[i].x)).Append(",").Append(F(uv[i].y)); }
                sb.Append("],\"t\":[");
                var tri = baked.triangles;
                for (int i = 0; i < tri.Length; i++) { if (i > 0) sb.Append(","); sb.Append(tri[i]); }
                sb.Append("]");
                UnityEngine.Object.Destroy(baked);
                // Skin may append mv, bw, sb, bind and smr to this same object before it is
                // closed.
                Skin(sb, sk, bones, root);
                // The cape's main texture, each image once, as exported by Exporter.Png
                var mat = sk != null ? sk.sharedMaterial : null;
                var tx = mat != null && mat.HasProperty("_MainTex") ? mat.mainTexture : null;
                if (tx != null)
                {
                    if (!tex.TryGetValue(tx, out var t)) tex[tx] = t = Exporter.Png(tx, 512);
                    if (t != null) sb.Append(",\"tex\":\"").Append(t).Append("\"");
                }
                sb.Append("}");
            }
            // The frames gathered earlier go last, after the bones and cape entries that their
            // indices refer to.
            sb.Append("],\"frames\":[").Append(frames).Append("]}");

            try
            {
                // Written under the BepInEx config path, replacing any earlier glide_rec.json.
                var dir = Path.Combine(Paths.ConfigPath, "Skysail_editor");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "glide_rec.json");
                File.WriteAllText(path, sb.ToString());
                Plugin.Log.LogInfo("[record] " + n + " frames saved to " + path);
                p.Message(MessageHud.MessageType.TopLeft, "Skysail: glide recorded (" + n + " frames)");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[record] " + e); }
            // Reached after saving or after a logged write failure; turning the setting off makes
            // Tick stop recording.
            Plugin.RecordGlide.Value = false;
            _running = false;
        }

        // The cape's rest vertices, bone weights, bone indices in the recorded bone order,
        // bind poses, and the renderer's matrix relative to the root.
        static void Skin(StringBuilder sb, SkinnedMeshRenderer sk, List<Transform> bones, Transform root)
        {
            // Without a renderer or shared mesh the cape entry gets no skin fields.
            if (sk == null) return;
            var m = sk.sharedMesh; if (m == null) return;
            // Unreadable meshes cannot give their vertices or weights on the CPU, so the skin data
            // is skipped.
            if (!m.isReadable)
            {
                Plugin.Log.LogInfo("[record] the cape mesh " + m.name + " is not readable: no weights");
                return;
            }
            var vs = m.vertices; var bws = m.boneWeights; var binds = m.bindposes;
            var bt = sk.bones;
            // Needs one weight entry per vertex and one bind pose per renderer bone; otherwise the
            // skin data is left out.
            if (vs.Length == 0 || bws.Length != vs.Length || bt == null || binds.Length != bt.Length)
            {
                Plugin.Log.LogInfo("[record] cape skin data missing (" + vs.Length + " vertices, " + bws.Length + " weights, " + binds.Length + " bind poses)");
                return;
            }
            sb.Append(",\"mv\":[");
            for (int i = 0; i < vs.Length; i++) { if (i > 0) sb.Append(","); sb.Append(F(vs[i].x)).Append(",").Append(F(vs[i].y)).Append(",").Append(F(vs[i].z)); }
            sb.Append("],\"bw\":[");
            for (int i = 0; i < bws.Length; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(bws[i].boneIndex0).Append(",").Append(bws[i].boneIndex1).Append(",")
                    .Append(bws[i].boneIndex2).Append(",").Append(bws[i].boneIndex3).Append(",")
                    .Append(F(bws[i].weight0)).Append(",").Append(F(bws[i].weight1)).Append(",")
                    .Append(F(bws[i].weight2)).Append(",").Append(F(bws[i].weight3));
            }
            sb.Append("],\"sb\":[");
            // The bone indices in bw refer to the renderer's bone slots, and sb maps each slot to
            // its index in the recorded bones, or to -1 when the slot is null or the bone was not
            // recorded.
            for (int j = 0; j < bt.Length; j++) { if (j > 0) sb.Append(","); sb.Append(bt[j] != null ? bones.IndexOf(bt[j]) : -1); }
            sb.Append("],\"bind\":[");
            for (int j = 0; j < binds.Length; j++)
            {
                if (j > 0) sb.Append(","); sb.Append("[");
                // The index i/4, i%4 writes the matrix row by row, with six decimals instead of
                // F's three.
                for (int i = 0; i < 16; i++) { if (i > 0) sb.Append(","); sb.Append(binds[j][i / 4, i % 4].ToString("0.######", CultureInfo.InvariantCulture)); }
                sb.Append("]");
            }
            sb.Append("]");
            // The renderer's own matrix, relative to the root
            sb.Append(",\"smr\":[");
            // Maps the renderer's local space into root space, as done for each baked frame.
            var toRoot = root.worldToLocalMatrix * sk.transform.localToWorldMatrix;
            for (int i = 0; i < 16; i++) { if (i > 0) sb.Append(","); sb.Append(toRoot[i / 4, i % 4].ToString("0.######", CultureInfo.InvariantCulture)); }
            sb.Append("]");
            Plugin.Log.LogInfo("[record] cape skin: " + vs.Length + " vertices, " + bt.Length + " bones");
        }

        /// <summary>
        /// Uses the invariant culture so the decimal mark is always a dot; it keeps at most three
        /// decimals and drops trailing zeros, so 1.23456 becomes "1.235" and 2 becomes "2".
        /// </summary>
        static string F(float f) { return f.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
