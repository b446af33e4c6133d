using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Skysail;

/// <summary>Save a Valheim character (its bones, its skinned pieces and every cape in the game) to small files the sail editor picks up, to edit.</summary>
[HarmonyPatch]
internal static class Exporter
{
    // Once, as soon as the game has its item data: every cape texture, saved for the capes editor
    private static bool _capesDone;

    // Seconds airborne (for the hang time), seconds spent in the fall animation, and the pose saved just before landing
    private static float _air, _fallFor;
    /// <summary>
    /// True once this airtime's pose is written or a sail opened, so nothing more is written until
    /// landing resets it.
    /// </summary>
    private static bool _fallSaved;
    /// <summary>
    /// JSON of the latest sampled pose, or null before the first sample.
    /// </summary>
    private static string _lastSnap;
    /// <summary>
    /// Time.time when the next sample may be taken.
    /// </summary>
    private static float _snapAt;
    // The hashed tag of Valheim's falling animator state
    private static readonly int FallingTag = Animator.StringToHash("falling");

    // When the player came to a standstill, or -1 while they are not standing still
    private static float _stillSince = -1f;

    [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
    private static void Tick(Player __instance)
    {
        // Remote players run Update too; only the local one is exported.
        if (__instance != Player.m_localPlayer) return;

        if (!_capesDone && ObjectDB.instance != null)
        {
            // Set before trying, so a failing save is not retried every frame.
            _capesDone = true;
            try { Plugin.Log.LogInfo("[export] cape textures saved to " + SaveCapes()); }
            catch (Exception e) { Plugin.Log.LogWarning("[export] capes: " + e); }
        }

        // Runs whether or not the character export toggle is on.
        FallTick(__instance);

        // The clock starts anew each time the toggle is turned on.
        if (!Plugin.ExportPlayer.Value) { _stillSince = -1f; return; }
        var p = __instance;
        // Only save it standing still on the ground, so the pose is not mid change. A few seconds of that saves, then the toggle turns itself off.
        var rb = p.GetComponent<Rigidbody>();
        var steady = p.IsOnGround() && !p.IsAttached() && !p.InWater() && rb != null && rb.linearVelocity.magnitude < 0.1f;
        if (!steady) { _stillSince = -1f; return; }
        // The first steady frame only starts the clock; three steady seconds in a row are needed.
        if (_stillSince < 0f) { _stillSince = Time.time; return; }
        if (Time.time - _stillSince < 3f) return;

        // Turned off before saving, so a failing save is not retried every frame.
        Plugin.ExportPlayer.Value = false;
        string path;
        try
        {
            path = Save(p);
            Plugin.Log.LogInfo("[export] character saved to " + path);
            p.Message(MessageHud.MessageType.Center, "Skysail: your character was saved for the sail editor");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[export] " + e); }
    }

    /// <summary>While airborne we sample the live pose every tenth of a second and time how long the fall animation plays. If the fall lasts a second the pose is written at once; otherwise the last sample, taken just before landing, is written when the player lands.</summary>
    private static void FallTick(Player p)
    {
        if (!Plugin.ExportFall.Value) return;
        // Nothing is saved for this airtime while a sail is open
        if (Flight.OpenTier > 0) _fallSaved = true;
        var airborne = !p.IsOnGround() && !p.InWater() && !p.IsAttached();
        if (!airborne)
        {
            // Airtimes under 0.15 s, such as steps and small bumps, are neither logged nor saved.
            if (_air > 0.15f)
            {
                Plugin.Debug($"[fall] {_air:0.00} s in the air, {_fallFor:0.00} s in the fall animation{(_fallSaved ? "" : ", saving the pose from just before landing")}");
                if (!_fallSaved && _lastSnap != null) Write(p, _lastSnap, "just before landing");
            }
            // Reset for the next airtime.
            _air = 0f; _fallFor = 0f; _fallSaved = false; _lastSnap = null;
            return;
        }
        _air += Time.deltaTime;
        var anim = p.GetComponentInChildren<Animator>();
        if (anim != null && anim.GetCurrentAnimatorStateInfo(0).tagHash == FallingTag) _fallFor += Time.deltaTime;
        if (_fallSaved) return;
        // At one second airborne the pose is written once and sampling stops.
        if (_air >= 1f)
        {
            Write(p, SaveFall(p), "1 s into the fall");
            _fallSaved = true;
        }
        else if (_air >= 0.1f && Time.time >= _snapAt)
        {
            // Sampling starts at 0.1 s airborne and repeats every 0.1 s, so the last sample lies
            // within about a tenth of a second of landing.
            _lastSnap = SaveFall(p);
            _snapAt = Time.time + 0.1f;
        }
    }

    private static void Write(Player p, string json, string when)
    {
        try
        {
            var dir = Path.Combine(Paths.ConfigPath, "Skysail_editor");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "fall.json");
            File.WriteAllText(path, json);
            Plugin.Log.LogInfo("[export] fall pose saved to " + path + " (" + when + ")");
            p.Message(MessageHud.MessageType.Center, "Skysail: fall pose saved for the editor");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[export] fall: " + e); }
    }

    private static string SaveFall(Player p)
    {
        var root = p.transform;
        // Positions and rotations are taken relative to the player root, so they do not depend on
        // where the player stands or faces.
        var toRoot = root.worldToLocalMatrix;
        var toRootRot = Quaternion.Inverse(root.rotation);
        var bones = new List<Transform>();
        // Each bone and every ancestor below the root is listed once. The order runs child before
        // parent, unlike the parents-first list in Save.
        var seen = new HashSet<Transform>();
        foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            if (sk.bones == null) continue;
            foreach (var b in sk.bones)
                for (var t = b; t != null && t != root; t = t.parent)
                    if (seen.Add(t)) bones.Add(t);
        }
        // The invariant culture keeps the decimal point a dot, as JSON needs.
        var ic = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("{\"bones\":[");
        for (var i = 0; i < bones.Count; i++)
        {
            var t = bones[i];
            var pos = toRoot.MultiplyPoint3x4(t.position);
            var rot = toRootRot * t.rotation;
            if (i > 0) sb.Append(',');
            sb.Append("{\"n\":\"").Append(t.name).Append("\",\"pos\":[")
              .Append(pos.x.ToString("0.####", ic)).Append(',').Append(pos.y.ToString("0.####", ic)).Append(',').Append(pos.z.ToString("0.####", ic)).Append("],\"rot\":[")
              .Append(rot.x.ToString("0.####", ic)).Append(',').Append(rot.y.ToString("0.####", ic)).Append(',').Append(rot.z.ToString("0.####", ic)).Append(',').Append(rot.w.ToString("0.####", ic)).Append("]}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static string F(float f)
    {
        return f.ToString("0.####", CultureInfo.InvariantCulture);
    }

    private static string Save(Player p)
    {
        var root = p.transform;
        var toRoot = root.worldToLocalMatrix;
        var toRootRot = Quaternion.Inverse(root.rotation);

        var parts = new List<SkinnedMeshRenderer>();
        foreach (var sk in p.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // Disabled pieces, and pieces with no mesh or no bones, are left out.
            if (!sk.enabled || sk.sharedMesh == null || sk.bones == null || sk.bones.Length == 0) continue;
            parts.Add(sk);
        }

        // One flat bone list, parents first, in the root's own coordinates
        var bones = new List<Transform>();
        var index = new Dictionary<Transform, int>();
        // Parents are added first, so a bone's parent always has a smaller index. The root is
        // never listed.
        void add(Transform t)
        {
            if (t == null || t == root || index.ContainsKey(t)) return;
            add(t.parent);
            index[t] = bones.Count;
            bones.Add(t);
        }
        foreach (var sk in parts)
            foreach (var b in sk.bones) add(b);

        var pieces = new StringBuilder();
        // Shared across the pieces and the capes, so a texture used more than once is encoded
        // once.
        var texCache = new Dictionary<Texture, string>();
        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0) pieces.Append(',');
            Part(pieces, parts[i], toRoot, bones, index, texCache);
        }

        // Every shoulder item in the game, tried on the player in turn
        var capes = new StringBuilder();
        // Cape bones are added to the same list through add. The bone array is written after this,
        // so it includes them.
        AllCapes(p, capes, toRoot, bones, index, add, texCache);

        var json = new StringBuilder();
        json.Append("{\"name\":\"").Append(p.GetPlayerName().Replace("\"", "")).Append("\",\"bones\":[");
        for (var i = 0; i < bones.Count; i++)
        {
            var t = bones[i];
            // -1 marks a top-level bone whose parent is the root or is not in the list.
            var pi = t.parent != null && index.ContainsKey(t.parent) ? index[t.parent] : -1;
            var pos = toRoot.MultiplyPoint3x4(t.position);
            var rot = toRootRot * t.rotation;
            var lrot = t.localRotation;
            if (i > 0) json.Append(',');
            json.Append("{\"n\":\"").Append(t.name).Append("\",\"p\":").Append(pi).Append(",\"pos\":[")
                .Append(F(pos.x)).Append(',').Append(F(pos.y)).Append(',').Append(F(pos.z)).Append("],\"rot\":[")
                .Append(F(rot.x)).Append(',').Append(F(rot.y)).Append(',').Append(F(rot.z)).Append(',').Append(F(rot.w)).Append("],\"lr\":[")
                .Append(F(lrot.x)).Append(',').Append(F(lrot.y)).Append(',').Append(F(lrot.z)).Append(',').Append(F(lrot.w)).Append("]}");
        }
        json.Append("],\"parts\":[").Append(pieces).Append("],\"capes\":[").Append(capes).Append("]}");

        var dir = Path.Combine(Paths.ConfigPath, "Skysail_editor");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "player.json");
        File.WriteAllText(path, json.ToString());
        return path;
    }

    /// <summary>One skinned piece (a mesh, cloth or not, and its texture, downscaled for the small editor files).</summary>
    private static void Part(StringBuilder sb, SkinnedMeshRenderer sk, Matrix4x4 toRoot, List<Transform> bones, Dictionary<Transform, int> index, Dictionary<Texture, string> texCache)
    {
        Part(sb, sk, toRoot, bones, index, texCache, false);
    }

    private static void Part(StringBuilder sb, SkinnedMeshRenderer sk, Matrix4x4 toRoot, List<Transform> bones, Dictionary<Transform, int> index, Dictionary<Texture, string> texCache, bool sheet)
    {
        // The posed mesh, carried from the piece's own space into the root's coordinates
        var baked = new Mesh();
        sk.BakeMesh(baked, true);
        // Baked vertices are in the renderer's own space; this carries them through its transform
        // into root coordinates.
        var skinToRoot = toRoot * sk.transform.localToWorldMatrix;
        var raw = baked.vertices;
        var uvs = baked.uv;
        var tris = baked.triangles;

        // Which rig bone each vertex rides on. The mesh's own bone weights do this properly; if they cannot be read, guess by nearest bone.
        var link = VertexBones(sk, raw, skinToRoot, bones, index);

        sb.Append("{\"name\":\"").Append(sk.name).Append("\",");
        // Marks the cape's sheet, with its mesh name.
        if (sheet) sb.Append("\"cloth\":true,\"mesh\":\"").Append(sk.sharedMesh.name).Append("\",");
        sb.Append("\"v\":[");
        for (var i = 0; i < raw.Length; i++)
        {
            var v = skinToRoot.MultiplyPoint3x4(raw[i]);
            if (i > 0) sb.Append(',');
            sb.Append(F(v.x)).Append(',').Append(F(v.y)).Append(',').Append(F(v.z));
        }
        sb.Append("],\"uv\":[");
        for (var i = 0; i < uvs.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(F(uvs[i].x)).Append(',').Append(F(uvs[i].y));
        }
        sb.Append("],\"t\":[");
        for (var i = 0; i < tris.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(tris[i]);
        }
        sb.Append("],\"b\":[");
        for (var i = 0; i < link.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(link[i]);
        }
        sb.Append("]");

        var mat = sk.sharedMaterial;
        var tex = mat != null && mat.HasProperty("_MainTex") ? mat.mainTexture : null;
        if (tex != null)
        {
            // Failures are cached as null too, so a texture that cannot be encoded is tried only
            // once.
            if (!texCache.TryGetValue(tex, out var png)) texCache[tex] = png = Png(tex, 512);
            if (png != null) sb.Append(",\"tex\":\"").Append(png).Append("\"");
        }
        if (mat != null && mat.HasProperty("_Color"))
        {
            var col = mat.color;
            sb.Append(",\"col\":[").Append(F(col.r)).Append(',').Append(F(col.g)).Append(',').Append(F(col.b)).Append(']');
        }
        sb.Append('}');
        UnityEngine.Object.Destroy(baked);
    }

    /// <summary>Every cape in the game: each shoulder item is put on the player in turn through the shoulder slot and its skinned pieces are written. The player's own cape is put back afterwards.</summary>
    private static void AllCapes(Player p, StringBuilder sb, Matrix4x4 toRoot, List<Transform> bones, Dictionary<Transform, int> index, Action<Transform> add, Dictionary<Texture, string> texCache)
    {
        var ve = p.GetComponent<VisEquipment>();
        if (ve == null) return;
        // Private members reached by reflection. Without the method, the instance list or the
        // hash, no capes are written. Variant and quality are optional, defaulting to 0 and 1.
        var setShoulder = AccessTools.Method(typeof(VisEquipment), "SetShoulderEquipped");
        var instances = AccessTools.Field(typeof(VisEquipment), "m_shoulderItemInstances");
        var hashF = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
        var varF = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemVariant");
        var qualF = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemQuality");
        if (setShoulder == null || instances == null || hashF == null) { Plugin.Log.LogWarning("[export] capes: VisEquipment changed"); return; }
        var saved = (int)hashF.GetValue(ve);
        var savedVar = varF != null ? (int)varF.GetValue(ve) : 0;
        var savedQual = qualF != null ? (int)qualF.GetValue(ve) : 1;
        var first = true;
        var count = 0;
        var taken = new HashSet<string>();
        try
        {
            foreach (var go in ObjectDB.instance.m_items)
            {
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) continue;
                // The mod's own shoulder items are left out.
                if (go.name.StartsWith("Skysail_")) continue;

                // Equips the item by the stable hash of its prefab name, with variant 0 and
                // quality 1.
                setShoulder.Invoke(ve, new object[] { go.name.GetStableHashCode(), 0, 1 });
                if (!(instances.GetValue(ve) is List<GameObject> objs)) continue;
                var skins = new List<SkinnedMeshRenderer>();
                foreach (var o in objs)
                    if (o != null)
                        foreach (var sk in o.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                            if (sk.sharedMesh != null && sk.bones != null && sk.bones.Length > 0) skins.Add(sk);

                // The sheet: the piece with a Cloth on it, else the piece with the most vertices
                SkinnedMeshRenderer cloth = null;
                foreach (var sk in skins)
                    if (sk.GetComponent<Cloth>() != null) { cloth = sk; break; }
                if (cloth == null)
                    foreach (var sk in skins)
                        if (cloth == null || sk.sharedMesh.vertexCount > cloth.sharedMesh.vertexCount) cloth = sk;
                if (cloth == null) { Plugin.Debug($"[export] {go.name} has no skinned mesh, skipped"); continue; }
                // Two prefabs whose sheet has the same mesh and material are the same cape: keep the first and say so
                var token = cloth.sharedMesh.name + "|" + (cloth.sharedMaterial != null ? cloth.sharedMaterial.name : "");
                if (taken.Contains(token)) { Plugin.Debug($"[export] {go.name} looks like a cape already saved, skipped"); continue; }
                taken.Add(token);
                Plugin.Debug($"[export] {go.name}: sheet {cloth.name} ({cloth.sharedMesh.vertexCount} vertices{(cloth.GetComponent<Cloth>() != null ? ", cloth" : ", no cloth")})");
                // Cape bones must be in the index before Part runs, or VertexBones cannot map
                // vertices to them.
                foreach (var sk in skins) foreach (var b in sk.bones) add(b);
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"item\":\"").Append(go.name).Append("\",\"label\":\"").Append(Localization.instance.Localize(drop.m_itemData.m_shared.m_name).Replace("\"", "")).Append("\",\"parts\":[");
                for (var i = 0; i < skins.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Part(sb, skins[i], toRoot, bones, index, texCache, skins[i] == cloth);
                }
                sb.Append("]}");
                count++;
            }
        }
        finally
        {
            // Put the player's own cape back, down to nothing worn when they have none
            setShoulder.Invoke(ve, new object[] { 0, 0, 0 });
            setShoulder.Invoke(ve, new object[] { saved, savedVar, savedQual });
        }
        Plugin.Log.LogInfo($"[export] {count} capes saved for the capes editor");
    }

    /// <summary>Every shoulder item's texture (the main texture of its first skinned mesh that has one), keyed by the item prefab name, as a PNG of at most 512 pixels the capes editor opens.</summary>
    private static string SaveCapes()
    {
        var sb = new StringBuilder("{");
        var first = true;
        var tried = new Dictionary<Texture, string>();
        foreach (var go in ObjectDB.instance.m_items)
        {
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) continue;
            if (go.name.StartsWith("Skysail_")) continue;
            Material mat = null;
            // Inactive children count too.
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sk.sharedMaterial != null && sk.sharedMaterial.mainTexture != null) { mat = sk.sharedMaterial; break; }
            if (mat == null) continue;
            // Null results are cached as well, so a texture that cannot be encoded is tried only
            // once.
            if (!tried.TryGetValue(mat.mainTexture, out var png)) tried[mat.mainTexture] = png = Png(mat.mainTexture, 512);
            if (png == null) continue;

            if (!first) sb.Append(',');
            first = false;
            sb.Append('"').Append(go.name).Append("\":{\"name\":\"")
              .Append(Localization.instance.Localize(drop.m_itemData.m_shared.m_name).Replace("\"", ""))
              .Append("\",\"tex\":\"").Append(png).Append("\"}");
        }
        sb.Append('}');

        var dir = Path.Combine(Paths.ConfigPath, "Skysail_editor");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "capes.json");
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>Which bone out of the bones being saved a vertex rides on, one index per vertex: read off the mesh's own bone weights when they can be read, otherwise the nearest bone.</summary>
    private static int[] VertexBones(SkinnedMeshRenderer sk, Vector3[] v, Matrix4x4 mx, List<Transform> bones, Dictionary<Transform, int> index)
    {
        var link = new int[v.Length];
        BoneWeight[] w = null;
        try
        {
            // An unreadable mesh yields no weights, which forces the nearest-bone guess.
            if (sk.sharedMesh.isReadable) w = sk.sharedMesh.boneWeights;
        }
        catch (Exception) { /* unreadable: guess by nearest bone below */ }
        var meshBones = sk.bones;
        // Weights are used only when there is exactly one per baked vertex.
        if (w != null && w.Length == v.Length)
        {
            for (var i = 0; i < v.Length; i++)
            {
                // Only the first influence counts. A bone outside the saved list maps to index 0.
                var bi = w[i].boneIndex0;
                var t = bi >= 0 && bi < meshBones.Length ? meshBones[bi] : null;
                link[i] = t != null && index.ContainsKey(t) ? index[t] : 0;
            }
            return link;
        }
        // With mx the renderer-to-root matrix, this works out to plain world-to-root, so bone
        // positions share the vertices' space.
        var at = mx * sk.transform.worldToLocalMatrix;
        var pivots = new List<Vector3>();
        var idx = new List<int>();
        foreach (var t in meshBones)
        {
            if (t == null || !index.ContainsKey(t)) continue;
            pivots.Add(at.MultiplyPoint3x4(t.position));
            idx.Add(index[t]);
        }
        for (var i = 0; i < v.Length; i++)
        {
            var p = mx.MultiplyPoint3x4(v[i]);
            var best = float.MaxValue;
            // With no usable bones, every vertex falls to index 0.
            var bi = 0;
            for (var j = 0; j < pivots.Count; j++)
            {
                var d = (pivots[j] - p).sqrMagnitude;
                if (d < best) { best = d; bi = idx[j]; }
            }
            link[i] = bi;
        }
        return link;
    }

    internal static string Png(Texture tex, int max)
    {
        try
        {
            var w = tex.width;
            var h = tex.height;
            // Copy through a render texture, downscaled to at most max pixels wide, and read that back to encode
            if (w > max)
            {
                // Only the width is capped, with height scaled by integer division: 2048×1024 at
                // max 512 gives 512×256. Max(1, …) keeps a very wide texture at least one pixel
                // tall.
                h = Mathf.Max(1, h * max / w);
                w = max;
            }
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Blitting through a render texture lets textures that are not CPU-readable be read
            // back.
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply();
            // The previous active render texture is restored, so later rendering is unaffected.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // Base64 lets the PNG sit inside a JSON string.
            var data = Convert.ToBase64String(copy.EncodeToPNG());
            UnityEngine.Object.Destroy(copy);
            return data;
        }
        catch (Exception e)
        {
            Plugin.Debug($"[export] texture {tex.name}: {e.Message}");
            return null; // Written without its texture rather than the whole save failing
        }
    }
}
