/*
 * Defines the six wingcape tiers and turns each into a crafted item. Register adds one entry per
 * tier to Items.All, and its Setup callback later runs SetupItem on the prefab. SetupItem
 * overwrites the item's stats and text, tints its icon and stamps a SailTier on it. TierOf maps
 * any item back to a tier, trying the stamp first, then the tiers' base capes, then a fixed table,
 * then a name guess for other shoulder items, with 0 meaning not a wingcape.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Skysail;

internal static class Sails
{
    // index 0 unused, tiers are 1-based
    internal static readonly Tier[] Tiers = {
        null,
        new() {
            Prefab = "Skysail_DeerHide", Name = "Deer hide wingcape",
            Sources = new[] { "CapeDeerHide" },
            Desc = "Raw deer hide sewn between your arms and legs. It won't take you far, but it beats the fall.",
            Cost = "DeerHide:6, Wood:10, LeatherScraps:6", Station = "piece_workbench", Level = 2, CapeLook = "CapeDeerHide",
            Forward = 8f, Descent = -2.4f, Turn = 80f, Stamina = 3.0f, Feathers = 0, FeatherLen = 0f,
            Hide = new Color(0.62f, 0.46f, 0.30f), Trim = new Color(0.36f, 0.25f, 0.15f),
        },
        new() {
            Prefab = "Skysail_TrollHide", Name = "Troll hide wingcape",
            Sources = new[] { "CapeTrollHide", "CapeDeerHide" },
            Desc = "Tough troll hide stretched like a bat's wing, stiffened with bronze ribs.",
            Cost = "TrollHide:6, FineWood:8, Bronze:2", Station = "piece_workbench", Level = 3, CapeLook = "CapeTrollHide",
            Forward = 10f, Descent = -2.4f, Turn = 90f, Stamina = 2.4f, Feathers = 0, FeatherLen = 0f,
            Hide = new Color(0.38f, 0.45f, 0.55f), Trim = new Color(0.22f, 0.24f, 0.30f),
        },
        new() {
            Prefab = "Skysail_WolfPelt", Name = "Wolf pelt wingcape",
            Sources = new[] { "CapeWolf", "CapeDeerHide" },
            Desc = "Wolf pelts with a fringe of grey feathers along the trailing edge. Made for mountain winds.",
            Cost = "WolfPelt:6, FineWood:10, Silver:4", Station = "piece_workbench", Level = 4,
            Forward = 12f, Descent = -2.4f, Turn = 100f, Stamina = 1.9f, Feathers = 1, FeatherLen = 0.22f,
            Hide = new Color(0.72f, 0.72f, 0.74f), Trim = new Color(0.92f, 0.90f, 0.86f), Feather = new Color(0.62f, 0.62f, 0.64f),
        },
        new() {
            Prefab = "Skysail_LoxPelt", Name = "Lox pelt wingcape",
            Sources = new[] { "CapeLox", "CapeDeerHide" },
            Desc = "Lox pelt and linen, edged with long brown feathers.",
            Cost = "LoxPelt:4, LinenThread:10, FineWood:10, BlackMetal:4", Station = "piece_workbench", Level = 4,
            Forward = 14f, Descent = -2.4f, Turn = 110f, Stamina = 1.4f, Feathers = 1, FeatherLen = 0.32f,
            Hide = new Color(0.76f, 0.62f, 0.42f), Trim = new Color(0.55f, 0.18f, 0.12f), Feather = new Color(0.40f, 0.27f, 0.16f),
        },
        new() {
            Prefab = "Skysail_Carapace", Name = "Mistfeather wingcape",
            Sources = new[] { "CapeFeather", "CapeLox", "CapeDeerHide" },
            Desc = "Grey feathers over a thin scale hide, ribbed with carapace. Light as mist.",
            Cost = "Carapace:8, ScaleHide:6, YggdrasilWood:10, Feathers:10", Station = "blackforge", Level = 1,
            Forward = 16f, Descent = -2.4f, Turn = 120f, Stamina = 1.0f, Feathers = 2, FeatherLen = 0.36f,
            Hide = new Color(0.45f, 0.40f, 0.60f), Trim = new Color(0.25f, 0.55f, 0.60f), Feather = new Color(0.50f, 0.48f, 0.56f),
        },
        new() {
            Prefab = "Skysail_Ashwing", Name = "Ravenwing cape",
            Sources = new[] { "CapeAsksvin", "CapeFeather", "CapeDeerHide" },
            Desc = "Black feathers like the raven who watched over you from the start. It opens wide and carries you far.",
            Cost = "AskHide:8, FlametalNew:4, CelestialFeather:2, YggdrasilWood:10", Station = "blackforge", Level = 2,
            Forward = 18f, Descent = -2.4f, Turn = 130f, Stamina = 0.7f, Feathers = 2, FeatherLen = 0.46f,
            Hide = new Color(0.10f, 0.10f, 0.12f), Trim = new Color(0.05f, 0.05f, 0.06f), Feather = new Color(0.07f, 0.07f, 0.085f),
        },
    };

    // Other cape items, counted as the tier given.
    private static readonly Dictionary<string, int> Extra = new() {
        ["CapeLinen"] = 4,
        ["CapeOdin"] = 3,
        ["CapeAsh"] = 6,
        ["CapeDeepNorth"] = 6,
        ["CapeDeepNorthMage"] = 6,
        ["CapeTest"] = 0,
    };

    /// <summary>
    /// Number of real tiers, 6 here; loops run 1..Count inclusive, so the null slot at index 0 is
    /// never read.
    /// </summary>
    internal static int Count => Tiers.Length - 1;

    internal static void Register() {
        for (var t = 1; t <= Count; t++) {
            var tier = Tiers[t];
            // The lambda needs its own copy because a C# for-loop shares one variable across
            // iterations, so capturing t would give every Setup the value Count + 1.
            var n = t;
            Items.All.Add(new CustomItem {
                PrefabName = tier.Prefab,
                Sources = tier.Sources,
                Cost = tier.Cost,
                Station = tier.Station,
                Level = tier.Level,
                Setup = p => SetupItem(p, n),
            });
        }
    }

    /// <summary>
    /// Runs on a prefab with the tier fixed by Register; the prefab must carry an ItemDrop, whose
    /// shared item data is edited directly.
    /// </summary>
    private static void SetupItem(GameObject p, int tier) {
        var t = Tiers[tier];
        var d = p.GetComponent<ItemDrop>();
        var s = d.m_itemData.m_shared;
        s.m_name = t.Name;
        s.m_description = t.Desc + "\n\nWear it as your cape. Jump in the air to spread it into wings, jump again to fold it. Hold forward to dive, back to slow down.";
        // nothing for combat: it's a cape, not armour
        s.m_armor = 1f;
        s.m_armorPerLevel = 0f;
        // no upgrades either
        s.m_maxQuality = 1;
        // Clears movement change, equip and set effects, set membership and damage modifiers,
        // whatever the prefab held before.
        s.m_movementModifier = 0f;
        s.m_equipStatusEffect = null;
        s.m_setStatusEffect = null;
        s.m_setName = "";
        s.m_setSize = 0;
        s.m_damageModifiers = new List<HitData.DamageModPair>();
        s.m_weight = 4f;
        s.m_value = 0;
        // Only the first icon is kept, recoloured with the tier's hide colour; a prefab with no
        // icons keeps its array as it was.
        if (s.m_icons is { Length: > 0 }) s.m_icons = new[] { Tint(s.m_icons[0], t.Hide, t.Prefab + "_icon") };
        // With this stamp, TierOf answers straight from the prefab without matching names.
        p.AddComponent<SailTier>().Tier = tier;
    }

    /// <summary>
    /// Returns 1..Count for wingcapes and the table value for other listed capes. It returns 0 for
    /// no item, a missing prefab or an unlisted non-shoulder item.
    /// </summary>
    internal static int TierOf(ItemDrop.ItemData item) {
        if (item?.m_dropPrefab == null) return 0;
        if (item.m_dropPrefab.GetComponent<SailTier>() is { } mark) return mark.Tier;
        var name = item.m_dropPrefab.name;
        // Only each tier's first source counts, so CapeWolf gives 3 and CapeFeather 5, while
        // CapeDeerHide gives 1 though later tiers also list it.
        for (var t = 1; t <= Count; t++)
            if (Tiers[t].Sources[0] == name) return t;
        // Checked before the shoulder test, so CapeTest yields 0 and the listed capes keep their
        // set tier.
        if (Extra.TryGetValue(name, out var v)) return v;
        // Any other cape: guess a tier from its name.
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) return 0;
        return GuessTier(name);
    }

    // Best-effort tier for an unknown cape, from its name.
    private static int GuessTier(string name) {
        // Keywords are tried in order and the first hit wins, so a name like capeashfeather
        // returns 5 because feather is tested before ash. A shoulder item with no keyword falls
        // through to 3.
        var s = name.ToLowerInvariant();
        if (s.Contains("deer") || s.Contains("meadow")) return 1;
        if (s.Contains("troll") || s.Contains("bforest") || s.Contains("swamp")) return 2;
        if (s.Contains("wolf") || s.Contains("mountain")) return 3;
        if (s.Contains("lox") || s.Contains("linen") || s.Contains("plains")) return 4;
        if (s.Contains("feather") || s.Contains("mist")) return 5;
        if (s.Contains("asksvin") || s.Contains("ash")) return 6;
        return 3;
    }

    // Recolour an icon, keeping its shading.
    private static Sprite Tint(Sprite s, Color tint, string name) {
        try {
            // The copy goes through a temporary RenderTexture because ReadPixels reads from the
            // active render target, so the source texture need not be CPU-readable.
            var tex = s.texture;
            var r = s.textureRect;
            var rt = RenderTexture.GetTemporary(tex.width, tex.height);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            // The sprite may be one region of a larger texture, so only its rect is copied, into a
            // texture of that size.
            var cut = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
            // The sprite rect and the read both count from the bottom-left corner.
            cut.ReadPixels(r, 0, 0);
            cut.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = cut.GetPixels();
            for (var i = 0; i < px.Length; i++) {
                var c = px[i];
                // Brightness is the channel average times 1.6, so a mid grey of 0.5 becomes 0.8
                // and the pixel gets 80% of the tint. Alpha is kept, so the outline survives.
                var bright = (c.r + c.g + c.b) / 3f * 1.6f;
                px[i] = new Color(tint.r * bright, tint.g * bright, tint.b * bright, c.a);
            }
            cut.SetPixels(px);
            cut.Apply();
            var outSprite = Sprite.Create(cut, new Rect(0, 0, cut.width, cut.height), new Vector2(0.5f, 0.5f));
            outSprite.name = name;
            return outSprite;
        } catch (Exception e) {
            Plugin.Debug("[items] icon tint failed: " + e.Message);
            // On any failure the untinted original comes back, so the item still has an icon.
            return s;
        }
    }
}
