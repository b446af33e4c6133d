/*
 * Builds a small scene and drives it from text commands. Start creates the ground, camera and HUD,
 * makes the cape and material prefabs and two crafting stations, and puts Skysail.Plugin on a
 * manager object. It then registers the prefabs in ZNetScene and ObjectDB while those objects are
 * still switched off, adds a local and a remote player, and steps six frames. Run reads one
 * command line and either changes state (input, stamina, position, camera turn, the remote's glide
 * value) or advances time through Frames, which hands the held input to the local player before
 * each Frame.Step. Status, Height, Tilt and WindRate read the outcome back as text and numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MagicaCloth2;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part: builds a small world in the stand-in game, loads the plug-in as the loader
/// does, and runs the commands, stepping frames at 60 a second.
/// </summary>
public class Host
{
    /// <summary>
    /// Frames per second of the fixed step: each Frame.Step advances 1/60 s, and Frames turns a
    /// duration into a count by rounding seconds × 60, so 0.1 s gives 6 frames.
    /// </summary>
    public const float Fps = 60f;
    /// <summary>
    /// Command numbers are parsed with this culture and Status prints with it, so a decimal point
    /// is always a dot whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    // The source capes: prefab, localized name, colour of its texture.
    static readonly (string Name, string Label, Color Color)[] Capes =
    {
        ("CapeDeerHide", "Deer hide cape", new Color(0.6f, 0.45f, 0.3f)),
        ("CapeTrollHide", "Troll hide cape", new Color(0.3f, 0.4f, 0.6f)),
        ("CapeWolf", "Wolf fur cape", new Color(0.8f, 0.8f, 0.85f)),
        ("CapeLox", "Lox cape", new Color(0.7f, 0.55f, 0.35f)),
        ("CapeFeather", "Feather cape", new Color(0.5f, 0.5f, 0.6f)),
        ("CapeAsksvin", "Asksvin cloak", new Color(0.2f, 0.3f, 0.2f)),
        ("CapeLinen", "Linen cape", new Color(0.9f, 0.9f, 0.8f)),
        ("CapeOdin", "Odin's cape", new Color(0.1f, 0.1f, 0.3f)),
    };

    /// <summary>
    /// Names of the crafting-material items; each becomes an inactive prefab with an ItemDrop of
    /// type Material and, like the capes, is registered in both ZNetScene and ObjectDB.
    /// </summary>
    static readonly string[] Materials =
    {
        "DeerHide", "Wood", "LeatherScraps", "TrollHide", "FineWood", "Bronze", "WolfPelt", "Silver", "LoxPelt",
        "LinenThread", "BlackMetal", "Carapace", "ScaleHide", "YggdrasilWood", "Feathers", "AskHide", "FlametalNew", "CelestialFeather",
    };

    /// <summary>
    /// Remote gets owner 2 instead of ZDO.LocalSession, and only Local is set as
    /// Player.m_localPlayer and receives the controls in Frames.
    /// </summary>
    public Player Local, Remote;
    public GameCamera Camera;
    public ZNetScene Scene;
    public ObjectDB Db;
    public GameObject Manager;

    public static Host Start()
    {
        var h = new Host();
        // The box is 1 unit thick and centred at y = -0.5, so its top face lies at y = 0 over a
        // 10000 × 10000 area, and GroundBelow returns 0 anywhere on it.
        var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.AddComponent<BoxCollider>();
        box.center = new Vector3(0, -0.5f, 0);
        box.size = new Vector3(10000, 1, 10000);
        h.Camera = new GameObject("camera").AddComponent<GameCamera>();
        new GameObject("hud").AddComponent<Hud>();

        var prefabs = new List<GameObject>();
        // One mesh is built here and shared by every cape renderer.
        var capeMesh = CapeMesh();
        foreach (var (name, label, color) in Capes) prefabs.Add(Cape(name, label, color, capeMesh));
        foreach (var name in Materials) prefabs.Add(Item(name, ItemDrop.ItemData.ItemType.Material));
        // The two stations go only into ZNetScene's prefab list, not into ObjectDB's items.
        var stations = new[] { "piece_workbench", "blackforge" }.Select(Station).ToList();

        // The loader: a manager object that gets the plug-in.
        h.Manager = new GameObject("BepInEx_Manager");
        // The plug-in component is added here, before ZNetScene and ObjectDB exist and before any
        // player is made.
        h.Manager.AddComponent<Skysail.Plugin>();

        // Inactive creates each object switched off, so the component is added and its list filled
        // before SetActive(true); under Unity's rules a component on an inactive object gets its
        // Awake only on activation, when the prefabs are already there.
        h.Scene = Inactive("_NetScene").AddComponent<ZNetScene>();
        h.Scene.m_prefabs.AddRange(prefabs.Concat(stations));
        h.Scene.gameObject.SetActive(true);
        h.Db = Inactive("_ObjectDB").AddComponent<ObjectDB>();
        h.Db.m_items.AddRange(prefabs);
        h.Db.gameObject.SetActive(true);

        // m_localPlayer is assigned only after MakePlayer returns, so while the local player's
        // object is activated inside MakePlayer it is not yet the registered local player.
        h.Local = MakePlayer("Player", new Vector3(0, 0, 0), ZDO.LocalSession);
        Player.m_localPlayer = h.Local;
        // The remote stands 2 units to the side of the local player, at x = 2.
        h.Remote = MakePlayer("Remote", new Vector3(2, 0, 0), 2);
        // Steps Max(1, round(0.1 × 60)) = 6 frames before the host is returned.
        h.Frames(0.1f);
        return h;
    }

    static GameObject Inactive(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    static Texture2D Plain(int w, int h, Color c)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "tex" };
        // Pixel index i maps to column i % w, and each pixel's red channel is scaled by 0.8 + 0.2
        // × column / width, a left-to-right ramp. With w = 64, column 32 gives 0.9 × c.r. Green
        // and blue stay flat, and alpha is 1 from the Color constructor.
        tex.SetPixels(Enumerable.Range(0, w * h).Select(i => new Color(c.r * (0.8f + 0.2f * (i % w) / w), c.g, c.b)).ToArray());
        return tex;
    }

    static Material Mat(string name, Texture2D tex) => new Material(Shader.Find("Standard")) { name = name, mainTexture = tex };

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type)
    {
        var go = Inactive(name);
        var drop = go.AddComponent<ItemDrop>();
        // The item's drop prefab points back at its own object.
        drop.m_itemData.m_dropPrefab = go;
        // The item name is a localization token, e.g. "CapeWolf" gives "$item_capewolf"; Cape
        // registers the matching word "item_capewolf" without the dollar sign.
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        return go;
    }

    static GameObject Station(string name)
    {
        var go = Inactive(name);
        go.AddComponent<CraftingStation>();
        return go;
    }

    static GameObject Cape(string name, string label, Color color, Mesh mesh)
    {
        var go = Item(name, ItemDrop.ItemData.ItemType.Shoulder);
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        Localization.instance.AddWord("item_" + name.ToLowerInvariant(), label);
        var icon = Plain(64, 64, color);
        shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        // The hierarchy is item → attach_skin → cape, with both bones parented to cape. The bone
        // order, spine then tip, must match CapeMesh's bone weights (top row 0, other rows 1) and
        // its two bind poses.
        var skin = new GameObject("attach_skin");
        skin.transform.SetParent(go.transform, false);
        var cape = new GameObject("cape");
        cape.transform.SetParent(skin.transform, false);
        var spine = Bone("Spine2", cape.transform, new Vector3(0, 1.4f, 0));
        var tip = Bone("CapeBone", cape.transform, new Vector3(0, 0.9f, -0.15f));
        var sk = cape.AddComponent<SkinnedMeshRenderer>();
        sk.sharedMesh = mesh;
        sk.bones = new[] { spine, tip };
        sk.rootBone = spine;
        // CapeOdin alone gets a 1024 × 512 texture; every other cape uses 128 × 128.
        sk.sharedMaterial = Mat(name + "_mat", Plain(name == "CapeOdin" ? 1024 : 128, name == "CapeOdin" ? 512 : 128, color));
        var cloth = cape.AddComponent<MagicaCloth>();
        // The skinned renderer is the cloth's only source renderer; the PlayerClothWindShelter
        // component goes on the same object.
        cloth.SerializeData.sourceRenderers.Add(sk);
        cape.AddComponent<PlayerClothWindShelter>();
        return go;
    }

    static Transform Bone(string name, Transform parent, Vector3 pos)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        // position is set after parenting and is in world space, so callers pass world
        // coordinates; this is why MakePlayer adds the player's position `at` to every bone
        // offset.
        t.position = pos;
        return t;
    }

    /// <summary>A sheet of 3 × 4 vertices behind the back: the top row on Spine2, the rest on CapeBone.</summary>
    static Mesh CapeMesh()
    {
        var m = new Mesh { name = "cape_sheet" };
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var tris = new List<int>();
        // Vertices are laid out row by row, with index r × 3 + c: x = -0.3, 0, 0.3 and y = 1.4,
        // 1.1, 0.8, 0.5, all at z = -0.15, with u = c / 2 and v = 1 - r / 3.
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 3; c++)
            {
                v.Add(new Vector3(-0.3f + 0.3f * c, 1.4f - 0.3f * r, -0.15f));
                uv.Add(new Vector2(c / 2f, 1 - r / 3f));
                // Each of the six cells below and right of a vertex adds two triangles; for r = 0,
                // c = 0 these are (0, 1, 3) and (1, 4, 3), giving 12 triangles in all.
                if (r < 3 && c < 2) tris.AddRange(new[] { r * 3 + c, r * 3 + c + 1, r * 3 + c + 3, r * 3 + c + 1, r * 3 + c + 4, r * 3 + c + 3 });
            }
        m.vertices = v.ToArray();
        m.uv = uv.ToArray();
        m.triangles = tris.ToArray();
        // Indices 0 to 2 are the top row and are fully weighted to bone 0 (Spine2); the other nine
        // vertices follow bone 1 (CapeBone).
        m.boneWeights = v.Select((p, i) => new BoneWeight { boneIndex0 = i < 3 ? 0 : 1, weight0 = 1 }).ToArray();
        // Bind poses with the bones at (0, 1.4, 0) and (0, 0.9, -0.15), the renderer at the root.
        m.bindposes = new[] { new Vector3(0, 1.4f, 0), new Vector3(0, 0.9f, -0.15f) }
            .Select(p => Matrix4x4.TRS(p, Quaternion.identity, Vector3.one).inverse).ToArray();
        return m;
    }

    static Player MakePlayer(string name, Vector3 at, long owner)
    {
        var go = Inactive(name);
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = at;
        go.AddComponent<Rigidbody>().useGravity = false;
        go.AddComponent<ZNetView>();
        var ve = go.AddComponent<VisEquipment>();
        var p = go.AddComponent<Player>();
        p.m_playerName = name;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        // Bones are created at world positions offset from `at`, so the skeleton stands with the
        // hips 1 unit above the player's origin.
        var hips = Bone("Hips", visual.transform, at + new Vector3(0, 1f, 0));
        var spine = Bone("Spine", hips, at + new Vector3(0, 1.15f, 0));
        var spine2 = Bone("Spine2", spine, at + new Vector3(0, 1.4f, 0));
        var bones = new[]
        {
            hips, spine, spine2, Bone("Head", spine2, at + new Vector3(0, 1.7f, 0)),
            Bone("LeftArm", spine2, at + new Vector3(-0.2f, 1.4f, 0)), Bone("RightArm", spine2, at + new Vector3(0.2f, 1.4f, 0)),
            Bone("LeftUpLeg", hips, at + new Vector3(-0.1f, 0.95f, 0)), Bone("RightUpLeg", hips, at + new Vector3(0.1f, 0.95f, 0)),
        };
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        var sk = body.AddComponent<SkinnedMeshRenderer>();
        // Subtracting `at` puts the mesh in the player's own space, matching the bind poses that
        // BodyMesh builds from the same offsets.
        sk.sharedMesh = BodyMesh(bones.Select(b => b.position - at).ToArray());
        sk.bones = bones;
        sk.rootBone = hips;
        sk.sharedMaterial = Mat("body_mat", Plain(32, 32, new Color(0.8f, 0.6f, 0.5f)));
        ve.m_bodyModel = sk;
        visual.AddComponent<Animator>();
        go.SetActive(true);
        // The ZDO is fetched only after activation, and its owner is then overwritten with the
        // given session: ZDO.LocalSession for the local player, 2 for the remote.
        go.GetComponent<ZNetView>().GetZDO().m_owner = owner;
        return p;
    }

    /// <summary>A small upright quad on each bone.</summary>
    static Mesh BodyMesh(Vector3[] at)
    {
        var m = new Mesh { name = "body" };
        // For each bone position p there are four corners at ±0.05 in x and y, in the order
        // bottom-left, bottom-right, top-right, top-left.
        m.vertices = at.SelectMany(p => new[] { p + new Vector3(-0.05f, -0.05f, 0), p + new Vector3(0.05f, -0.05f, 0), p + new Vector3(0.05f, 0.05f, 0), p + new Vector3(-0.05f, 0.05f, 0) }).ToArray();
        m.uv = at.SelectMany(p => new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) }).ToArray();
        // Quad i uses vertices 4i to 4i + 3 in the two triangles (0, 2, 1) and (0, 3, 2); for the
        // second bone these are 4, 6, 5 and 4, 7, 6.
        m.triangles = at.SelectMany((p, i) => new[] { 0, 2, 1, 0, 3, 2 }.Select(k => i * 4 + k)).ToArray();
        // Vertex i belongs wholly to bone i / 4, the bone its quad was built on.
        m.boneWeights = m.vertices.Select((p, i) => new BoneWeight { boneIndex0 = i / 4, weight0 = 1 }).ToArray();
        m.bindposes = at.Select(p => Matrix4x4.TRS(p, Quaternion.identity, Vector3.one).inverse).ToArray();
        return m;
    }

    /// <summary>Steps frames for that long; each frame the controls go to the local player first.</summary>
    public void Frames(float seconds)
    {
        // The count is never below one, so Frames(0) still runs exactly one frame, and 2 s gives
        // 120 frames. Math.Round sends midpoints to the even integer.
        for (int i = 0, n = Mathf.Max(1, (int)Math.Round(seconds * Fps)); i < n; i++)
        {
            if (Local != null)
            {
                // Forward alone gives 1, Backward alone -1, and both or neither 0. The value
                // becomes the movement vector's z, and the held state of Jump is passed along with
                // it.
                float move = (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0);
                Local.SetControls(new Vector3(0, 0, move), false, false, false, false, false, false, ZInput.GetButton("Jump"), false, false, false, false);
            }
            Frame.Step(1f / Fps);
        }
    }

    /// <summary>Runs one command line; false for an unknown one.</summary>
    public bool Run(string line)
    {
        // Words are split on spaces with empty entries dropped; a blank line or one starting with
        // # is accepted with no effect.
        var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#")) return true;
        // Reads word i as a float in the invariant culture.
        float Num(int i) => float.Parse(w[i], IC);
        switch (w[0])
        {
            case "equip":
                // "none" unequips by passing null. Any other word is looked up as an ObjectDB item
                // prefab, and an unknown name prints a message and makes Run return false.
                var prefab = w[1] == "none" ? null : Db.GetItemPrefab(w[1]);
                if (w[1] != "none" && prefab == null) { Console.WriteLine("no item " + w[1]); return false; }
                Local.EquipItem(prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData : null);
                Frames(0);
                break;
            case "up":
                var p = Local.transform.position;
                // Puts the player N units above the ground under its current x and z; e.g. "up 20"
                // over the ground plane teleports it to y = 20.
                Local.TeleportTo(new Vector3(p.x, GroundBelow(p) + Num(1), p.z));
                break;
            case "jump":
                // Jump is pressed first, then one frame is stepped, and in that frame Frames reads
                // the button.
                ZInput.Press("Jump");
                Frames(0);
                break;
            case "hold":
                // E.g. "hold Forward 1.5" keeps Forward down for 90 frames, during which Frames
                // sends move = 1, and then releases it.
                ZInput.Hold(w[1], true);
                Frames(Num(2));
                ZInput.Hold(w[1], false);
                break;
            case "turn":
                // The new turn is multiplied on the left, so the camera turns by that many degrees
                // about the world up axis, whatever its current tilt.
                Camera.transform.rotation = Quaternion.AngleAxis(Num(1), Vector3.up) * Camera.transform.rotation;
                break;
            case "wait": Frames(Num(1)); break;
            case "stamina": Local.m_stamina = Num(1); break;
            case "remote":
                // Writes the number, truncated to an int, as the "Skysail_glide" value in the
                // remote player's ZDO; Status reads the same key for the local player.
                Remote.GetComponent<ZNetView>().GetZDO().Set("Skysail_glide", (int)Num(1));
                break;
            case "recipes":
                // Lists only recipes whose item prefab name begins with "Skysail_". For each it
                // prints the localized name, the station name or "no station", the minimum station
                // level, and each resource with its amount.
                foreach (var r in Db.m_recipes.Where(r => r.m_item != null && r.m_item.name.StartsWith("Skysail_")))
                    Console.WriteLine(r.m_item.name + " \"" + Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name) + "\" "
                        + (r.m_craftingStation != null ? r.m_craftingStation.name : "no station") + " level " + r.m_minStationLevel + ": "
                        + string.Join(", ", r.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount)));
                break;
            case "status": Console.WriteLine(Status()); break;
            default: Console.WriteLine("unknown command: " + line); return false;
        }
        return true;
    }

    /// <summary>
    /// Casts from y = 1000 straight down for 2000 units on all layers, ignoring triggers. The hit
    /// height is 1000 minus the distance, e.g. a hit at distance 1000 means ground at y = 0, and 0
    /// is also returned when nothing is hit.
    /// </summary>
    static float GroundBelow(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 1000, p.z), Vector3.down, out var hit, 2000, ~0, QueryTriggerInteraction.Ignore) ? 1000 - hit.distance : 0;

    /// <summary>
    /// Height of the local player's origin above the ground under it.
    /// </summary>
    public float Height => Local.transform.position.y - GroundBelow(Local.transform.position);

    /// <summary>How far the hips are turned from their rest pose (upright in the player).</summary>
    public static float Tilt(Player p) => Quaternion.Angle(p.transform.rotation, Utils.FindChild(p.transform, "Hips").rotation);

    /// <summary>Wind streaks a second on each side, 0 when none are playing.</summary>
    public float WindRate
    {
        get
        {
            var ps = Local.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault();
            // Takes the first particle system under the player, inactive ones included, and
            // reports its constant rate over time only while it is playing.
            return ps != null && ps.isPlaying ? ps.emission.rateOverTime.constant : 0;
        }
    }

    /// <summary>
    /// The first MagicaCloth found under the local player, or null when there is none.
    /// </summary>
    public MagicaCloth Cloth => Local.GetComponentInChildren<MagicaCloth>();

    public string Status()
    {
        var rb = Local.GetComponent<Rigidbody>();
        var c = Cloth;
        // d stays zero when there is no cloth, but it is only printed when there is one.
        var d = c != null ? c.SerializeData.gravityDirection : default;
        // One line: the player's state and the local glide value from its ZDO, then either "cape
        // none" or the cloth's gravity and wind settings, then the remote player's tilt.
        return string.Format(IC, "pos {0} height {1:0.00} vel {2} ground {3} stamina {4:0.0} health {5:0.0} glide {6} tilt {7:0.0} wind {8:0.#}",
                   Local.transform.position, Height, rb.linearVelocity, Local.IsOnGround(), Local.GetStamina(), Local.m_health,
                   Local.GetComponent<ZNetView>().GetZDO().GetInt("Skysail_glide", 0), Tilt(Local), WindRate)
             + (c == null ? " cape none" : string.Format(IC, " cape gravity {0:0.00} dir ({1:0.00}, {2:0.00}, {3:0.00}) wind {4:0.00} turbulence {5:0.00} frequency {6:0.00} moving {7:0.00}",
                   c.SerializeData.gravity, d.x, d.y, d.z, c.SerializeData.wind.influence, c.SerializeData.wind.turbulence, c.SerializeData.wind.frequency, c.SerializeData.wind.movingWind))
             + string.Format(IC, " remote tilt {0:0.0}", Tilt(Remote));
    }
}
