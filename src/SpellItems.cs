/*
 * Sets up spellbook and scroll items by giving them item stats and, when graphics are present, by
 * hiding their own renderers and showing a mesh borrowed from a game item instead. The borrowed
 * meshes are looked up once per build and cached until BeginBuild clears them, and Ready lets the
 * build wait until they resolve.
 */
using System;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Equipment
{
    internal static class SpellItems
    {
        private static MeshFilter bookMesh, scrollMesh;
        private static bool resolved;

        /// <summary>
        /// No graphics device or a dedicated server means no visuals are needed, so the mesh lookup
        /// and the prop are skipped.
        /// </summary>
        private static bool Headless =>
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
            ZNet.instance != null && ZNet.instance.IsDedicated();

        internal static string Donor(ItemDef row) => row.Family == "spellbook" ? "LeatherScraps" : "LinenThread";
        internal static string Path(ItemDef row) => row.Family == "spellbook" ? "attach" : "attach/model";

        internal static void BeginBuild()
        {
            resolved = false;
            scrollMesh = bookMesh = null;
        }

        /// <summary>
        /// Non-spell items and headless runs are always ready; spell items wait for their donor
        /// mesh.
        /// </summary>
        internal static bool Ready(ItemDef row) => !IsSpell(row) || Headless || Prop(row) != null;

        private static MeshFilter Prop(ItemDef row)
        {
            // resolved is set before the lookups, so a failed lookup stays null until BeginBuild
            // resets the cache.
            if (!resolved)
            {
                resolved = true;
                bookMesh = Find("LeatherScraps", "attach");
                scrollMesh = Find("LinenThread", "attach/model");
            }
            return row.Family == "spellbook" ? bookMesh : scrollMesh;
        }

        private static MeshFilter Find(string donor, string path)
        {
            var item = ObjectDB.instance?.GetItemPrefab(donor) ?? ZNetScene.instance?.GetPrefab(donor);
            var source = item == null ? null : item.transform.Find(path)?.GetComponent<MeshFilter>();
            // A mesh without a renderer or with zero-size bounds cannot be drawn or scaled, so it
            // counts as missing.
            if (source == null || source.sharedMesh == null || source.GetComponent<MeshRenderer>() == null ||
                source.sharedMesh.bounds.size.magnitude <= 0f)
            {
                MwLog.WarnOnce("Equipment.spell.visual." + donor, "Spell prop missing " + donor + "/" + path + "; deferring build");
                return null;
            }
            MwLog.Debug("Spell prop mesh " + donor + "/" + path + " = " + source.sharedMesh.name);
            return source;
        }

        internal static bool IsSpell(ItemDef row) => row.Family == "spellbook" || row.Family == "scroll";

        internal static void Configure(ItemDef row, GameObject item, ItemDrop.ItemData.SharedData shared)
        {
            if (!IsSpell(row)) return;
            shared.m_itemType = row.Family == "spellbook" ? ItemDrop.ItemData.ItemType.Misc : ItemDrop.ItemData.ItemType.Consumable;
            var spell = SpellRules.Scroll(row.Prefab);
            shared.m_description = spell == null ? "" : SpellRules.Summary(spell); shared.m_maxQuality = 1; shared.m_maxStackSize = row.Family == "spellbook" ? 1 : 20; shared.m_weight = 0.1f;
            shared.m_value = 0; shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f; shared.m_consumeStatusEffect = null;
            // The stats above are set on every run; the rest is visuals only.
            if (Headless) return;
            var mesh = Prop(row);
            if (mesh == null) throw new InvalidOperationException("Spell prop not loaded: " + Donor(row) + "/" + Path(row));
            // Hiding every child renderer, inactive ones included, leaves the added prop as the
            // only visible model.
            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            var prop = new GameObject("SpellProp", typeof(MeshFilter), typeof(MeshRenderer));
            var attach = item.transform.Find("attach") ?? throw new InvalidOperationException("Spell item missing attach: " + row.Prefab);
            prop.transform.SetParent(attach, false);
            // Scales the mesh so its bounds diagonal is 0.25 and centres it on attach; e.g. a
            // diagonal of 1 gives scale 0.25, and a centre of (0, 0.5, 0) gives position (0,
            // -0.125, 0).
            var scale = 0.25f / mesh.sharedMesh.bounds.size.magnitude; prop.transform.localScale = Vector3.one * scale;
            prop.transform.localPosition = -mesh.sharedMesh.bounds.center * scale;
            prop.GetComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            prop.GetComponent<MeshRenderer>().sharedMaterials = mesh.GetComponent<MeshRenderer>().sharedMaterials;
        }
    }
}
