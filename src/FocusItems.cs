/*
 * Turns each focus-family item into a shield-type item that shows a glowing orb in place of its
 * own model and grants a passive stat effect. Configure borrows an orb mesh from a donor prefab,
 * hides the item's meshes, recolors donor materials through Glowing, mounts them with AddOrb and
 * builds the equip effect through ConfigureEffect. Icon recolors the donor's icon with the same
 * glow colour. Created objects are registered with LedgerTrack.
 */
namespace CyriBex.Equipment;

using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

public static class FocusItems
{
    public static void Configure(ItemDef row, GameObject item, ItemDrop.ItemData.SharedData shared, ObjectDB db)
    {
        // Any other family returns untouched, so this can run over every item row.
        if (row.Family != "focus") return;
        GameObject donor = db.GetItemPrefab(FocusRules.OrbDonor(row));
        Transform core = donor == null ? null : donor.transform.Find("attach/core");
        MeshFilter orb = core == null ? null : core.GetComponent<MeshFilter>();
        MeshRenderer rendered = core == null ? null : core.GetComponent<MeshRenderer>();
        Transform attach = item.transform.Find("attach");
        // A missing donor, core child, mesh, renderer or attach point aborts with an exception
        // instead of leaving an item with no visible model.
        if (orb == null || orb.sharedMesh == null || rendered == null || attach == null)
            throw new InvalidOperationException("Missing focus orb mesh or shield attach");
        // Only MeshRenderer and SkinnedMeshRenderer instances are disabled, including those on
        // inactive children; they are disabled, not destroyed.
        foreach (Renderer old in item.GetComponentsInChildren<Renderer>(true)) FocusRules.HideRenderer(old.GetType(), () => old.enabled = false);
        Material[] materials = rendered.sharedMaterials;
        // Veilglow keeps the mesh from its own orb donor but swaps in the SurtlingCore core's
        // materials before the glow recolor.
        if (row.Prefab == "MW_FocusVeilglow")
        {
            MeshRenderer eitr = db.GetItemPrefab("SurtlingCore")?.transform.Find("attach/core")?.GetComponent<MeshRenderer>();
            if (eitr == null) throw new InvalidOperationException("Missing textured focus orb material");
            materials = eitr.sharedMaterials;
        }
        materials = Glowing(row, materials);
        AddOrb(attach, orb.sharedMesh, materials);
        // The back attach point is optional; when present it gets a second orb sharing the same
        // mesh and materials.
        Transform reverse = item.transform.Find("attach_back");
        if (reverse != null) AddOrb(reverse, orb.sharedMesh, materials);
        shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
        shared.m_description = "";
        SE_Stats effect = CyriBex.Core.LedgerTrack.Object<SE_Stats>(ScriptableObject.CreateInstance<SE_Stats>(), "focus passive");
        effect.name = row.Prefab + "_Passive";
        ConfigureEffect(row, effect);
        shared.m_equipStatusEffect = effect;
    }

    /// <summary>
    /// Only assigns fields, so calling it again on the same effect overwrites them with the row's
    /// current values.
    /// </summary>
    public static void ConfigureEffect(ItemDef row, SE_Stats effect)
    {
        effect.m_name = row.Title;
        effect.m_eitrRegenMultiplier = row.EitrRegen;
        effect.m_skillLevel = Skills.SkillType.ElementalMagic;
        effect.m_skillLevelModifier = row.ElementalMagic;
    }

    /// <summary>
    /// Without a donor icon or a graphics device it returns the donor icon as is, possibly null; a
    /// failed recolor warns once per prefab and also returns the donor icon.
    /// </summary>
    internal static Sprite Icon(ItemDef row, ObjectDB db)
    {
        Sprite donor = CyriBex.Core.ItemIcons.Default(db.GetItemPrefab(FocusRules.OrbDonor(row))?.GetComponent<ItemDrop>());
        if (donor == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return donor;
        try { return CyriBex.Core.LedgerTrack.Object(Sprite.Create(AugurTextures.Recolored(donor.texture, FocusRules.Glow(row.Tint)), donor.textureRect, new Vector2(.5f, .5f), donor.pixelsPerUnit), "focus donor icon"); }
        catch (Exception e) { CyriBex.Core.MwLog.WarnOnce("Equipment.focus.icon." + row.Prefab, "Focus icon recolor unavailable: " + e.GetBaseException().Message); return donor; }
    }

    // We tint the GLOW, not the whole crystal: we recolor the donor's
    // emission map to this tier's band and keep the rest of the donor
    // material (shader, surface texture, specular) untouched.
    private static Material[] Glowing(ItemDef row, Material[] donor)
    {
        // On a dedicated server or with no graphics device, no materials or textures are created.
        if ((ZNet.instance != null && ZNet.instance.IsDedicated()) || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return donor;
        uint rgba = FocusRules.Glow(row.Tint);
        Color band = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), 255);
        try
        {
            // Cloning leaves the donor's array unchanged; only slots with an emission colour get a
            // new material.
            Material[] copy = (Material[])donor.Clone();
            for (var i = 0; i < copy.Length; i++)
            {
                Material old = copy[i];
                if (old == null || !old.HasProperty("_EmissionColor")) continue;
                var material = CyriBex.Core.LedgerTrack.Object(new Material(old), "focus glow");
                // Keep the donor's own emission intensity. `maxColorComponent`
                // rather than red alone, so a near-white source is not
                // under-read.
                float source = old.GetColor("_EmissionColor").maxColorComponent;
                Texture map = old.HasProperty("_EmissionMap") ? old.GetTexture("_EmissionMap") : null;
                if (map != null) material.SetTexture("_EmissionMap", AugurTextures.Recolored(map, rgba));
                // With an emission map the hue comes from the recolored texture, so the colour is
                // a grey at the donor's intensity; without one the band colour is scaled by that
                // intensity.
                material.SetColor("_EmissionColor", map != null ? new Color(source, source, source, 1) : band * source);
                copy[i] = material;
            }
            return copy;
        }
        catch (Exception e) { CyriBex.Core.MwLog.WarnOnce("Equipment.focus.glow." + row.Prefab, "Focus " + row.Prefab + " glow recolor unavailable; using donor appearance: " + e.GetBaseException().Message); return donor; }
    }

    private static void AddOrb(Transform parent, Mesh mesh, Material[] materials)
    {
        GameObject child = new("FocusOrb", typeof(MeshFilter), typeof(MeshRenderer));
        child.transform.SetParent(parent, false);
        float diagonal = mesh.bounds.size.magnitude;
        if (diagonal <= 0) throw new InvalidOperationException("Empty focus orb mesh");
        // Scales the mesh so its bounding-box diagonal becomes 0.35 local units: a 0.7 diagonal
        // gives scale 0.5.
        child.transform.localScale = Vector3.one * (.35f / diagonal);
        child.GetComponent<MeshFilter>().sharedMesh = mesh;
        child.GetComponent<MeshRenderer>().sharedMaterials = materials;
    }
}
