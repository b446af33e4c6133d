/*
 * Creates custom items as copies of the first source prefab it can find and keeps them under one
 * hidden holder that persists across scene loads. It registers them in the network scene's prefab
 * list and name-hash table and in the object database's item list, then creates or updates each
 * item's recipe. Harmony postfixes on the scene's Awake and on the database's Awake and
 * CopyOtherDB all lead to Build and Register. Build caches each copy in item.Prefab, so every
 * later call reuses one object whichever list supplied the source. Register does nothing while the
 * database is empty, and a recipe that names a station needs the scene loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Skysail
{
    // Builds each item once from a copy of an existing item, registers it with the scene and the
    // object database, and gives it its recipe.
    [HarmonyPatch]
    internal static class Items
    {
        /// <summary>
        /// Parent of every copy. It is inactive, so the copies stay inactive in the hierarchy, and
        /// it survives scene loads, so the cached prefabs stay valid.
        /// </summary>
        private static GameObject _holder;

        /// <summary>
        /// Returns the cached prefab when there is one. Otherwise it tries item.Sources in order
        /// through find and copies the first hit. On a miss it returns null and caches nothing, so
        /// a later call with another lookup can try again.
        /// </summary>
        private static GameObject Build(CustomItem item, Func<string, GameObject> find)
        {
            if (item.Prefab != null)
                return item.Prefab;
            GameObject src = null;
            foreach (string n in item.Sources)
            {
                src = find(n);
                if (src != null)
                    break;
            }
            if (src == null)
                return null;
            if (_holder == null)
            {
                _holder = new GameObject("Skysail_Prefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject go = UnityEngine.Object.Instantiate(src, _holder.transform, false);
            go.name = item.PrefabName;
            // Points the copy's item data at the copy itself as its drop prefab.
            go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = go;
            // Cached before Setup, so any Build call from here on returns this same object.
            item.Prefab = go;
            item.Setup(go);
            Plugin.Debug("[items] built " + item.PrefabName + " from " + src.name);
            return go;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDBAwake(ObjectDB __instance)
        {
            // Registers the items once the database wakes.
            Register(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void ObjectDBCopy(ObjectDB __instance)
        {
            // Registers the items again after the database is filled from another one.
            Register(__instance);
        }

        // A type id is the hash of its name, so a client ends up with the very same id.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            // Private table read through reflection. When the field is not found, the table stays
            // null and only the prefab list is updated.
            var named = NamedPrefabs != null
                ? NamedPrefabs.GetValue(__instance) as Dictionary<int, GameObject>
                : null;
            foreach (CustomItem item in All)
            {
                // Looks up sources by name in the scene's prefab list.
                GameObject go = Build(item, n => __instance.m_prefabs.Find(g => g != null && g.name == n));
                if (go == null)
                {
                    Plugin.Log.LogWarning("Could not build " + item.PrefabName + ": no source item found.");
                    continue;
                }
                // The Contains check keeps a repeated Awake from adding the same prefab twice.
                if (!__instance.m_prefabs.Contains(go))
                    __instance.m_prefabs.Add(go);
                if (named != null)
                    named[item.PrefabName.GetStableHashCode()] = go;
            }
            // The database may have woken before the scene. Registering again here lets AddRecipe
            // find station prefabs, which it looks up through ZNetScene.instance.
            if (ObjectDB.instance != null)
                Register(ObjectDB.instance);
        }

        private static void Register(ObjectDB db)
        {
            // An empty item list means the database is not filled yet, so there is nothing to copy
            // sources or materials from.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return;
            bool changed = false;
            foreach (CustomItem item in All)
            {
                GameObject go = Build(item, n => db.m_items.Find(g => g != null && g.name == n));
                if (go == null)
                    continue;
                if (!db.m_items.Contains(go))
                {
                    db.m_items.Add(go);
                    changed = true;
                }
            }
            // Private method called by reflection. It is skipped when nothing new was added or
            // when the method was not found.
            if (changed && UpdateRegisters != null)
                UpdateRegisters.Invoke(db, null);
            // A tier that cannot be built gets no recipe.
            foreach (CustomItem item in All)
                if (item.Prefab != null)
                    AddRecipe(db, item);
        }

        /// <summary>
        /// Looks for an existing recipe for this item and overwrites it, so repeated calls keep one
        /// recipe rather than adding copies. If a station is named but not found, it returns before
        /// touching any recipe, and the item stays uncraftable until a later call finds the
        /// station.
        /// </summary>
        private static void AddRecipe(ObjectDB db, CustomItem item)
        {
            ItemDrop drop = item.Prefab.GetComponent<ItemDrop>();
            Recipe recipe = db.m_recipes.Find(r => r != null && r.m_item == drop);
            CraftingStation station = null;
            // A null or blank station means the recipe needs no station.
            string stationName = (item.Station ?? "").Trim();
            if (stationName.Length > 0)
            {
                GameObject st = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(stationName) : null;
                if (st == null)
                    return;
                station = st.GetComponent<CraftingStation>();
            }
            var req = new List<Piece.Requirement>();
            // Cost reads as "name:amount" pairs separated by commas. For example, "Wood:10,
            // Stone:5" gives two requirements.
            foreach (string pair in (item.Cost ?? "").Split(','))
            {
                string[] kv = pair.Split(':');
                // An entry with no colon or with two colons is skipped silently, as is the single
                // empty entry produced by an empty Cost.
                if (kv.Length != 2)
                    continue;
                GameObject mat = db.GetItemPrefab(kv[0].Trim());
                // An unknown item name or a non-numeric amount is logged and skipped. The recipe
                // is still built from the entries that remain.
                if (mat == null || !int.TryParse(kv[1].Trim(), out int amt))
                {
                    Plugin.Log.LogWarning(item.PrefabName + " recipe: unknown item '" + pair + "'.");
                    continue;
                }
                req.Add(new Piece.Requirement { m_resItem = mat.GetComponent<ItemDrop>(), m_amount = amt, m_recover = true });
            }
            if (recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + item.PrefabName;
                db.m_recipes.Add(recipe);
            }
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            // A Level of 0 or below becomes 1, and a Level of 3 stays 3.
            recipe.m_minStationLevel = Mathf.Max(1, item.Level);
            recipe.m_resources = req.ToArray();
        }

        /// <summary>
        /// Null when the method is not found; Register checks for that.
        /// </summary>
        private static readonly MethodInfo UpdateRegisters =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
        private static readonly FieldInfo NamedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        /// <summary>
        /// The items to build. The list is read on every scene and database wake, so items added
        /// later are only picked up on the next wake.
        /// </summary>
        internal static readonly List<CustomItem> All = new List<CustomItem>();
    }
}
