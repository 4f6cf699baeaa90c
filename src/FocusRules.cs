/*
 * Holds the data and pure rules behind focus items: the four focus definitions, which donor
 * supplies each orb, the glow-colour stretch, which renderers to hide, and bookkeeping for the
 * hidden equip bonus. Desired adds a focus effect and records its owner; Teardown unpatches and
 * then reconciles every recorded owner.
 */
namespace CyriBex.Equipment;

using System;
using System.Collections.Generic;
using System.Linq;

public static class FocusRules
{
    /// <summary>
    /// Each focus crafts one item and takes 40% of the donor shield's block power and per-level
    /// block power; the main material is "Wood" for ShieldWood, otherwise the first recipe
    /// material.
    /// </summary>
    private static ItemDef Focus(string name, string title, string donor, uint tint, float regen, int magic,
        params EquipmentRecipeRules.Material[] materials) =>
        new(name, donor, "focus", title, tint, 1, new EquipmentRecipeRules.Recipe(1, materials), donor, 0,
            new PeerRatio(ItemStat.blockPower, donor, .4f), new PeerRatio(ItemStat.blockPowerPerLevel, donor, .4f))
        { NativeUpgrades = true, EitrRegen = regen, ElementalMagic = magic,
          DonorMainMaterial = donor == "ShieldWood" ? "Wood" : materials[0].Prefab,
          PrimaryMaterials = Array.AsReadOnly(materials.Select(m => m.Prefab).ToArray()) };
    public static readonly IReadOnlyList<ItemDef> Definitions = Array.AsReadOnly(new[]
    {
        Focus("MW_FocusHollowglass", "Hollowglass Focus", "ShieldWood", 0xFFF8E6FF, 1.1f, 3, new EquipmentRecipeRules.Material("FineWood", 10), new EquipmentRecipeRules.Material("SurtlingCore", 4), new EquipmentRecipeRules.Material("LeatherScraps", 4)),
        Focus("MW_FocusMirelight", "Mirelight Focus", "ShieldIronBuckler", 0x73B449FF, 1.15f, 5, new EquipmentRecipeRules.Material("Iron", 10), new EquipmentRecipeRules.Material("ElderBark", 4)),
        Focus("MW_FocusRimeheart", "Rimeheart Focus", "ShieldSilver", 0x3272CEFF, 1.2f, 8, new EquipmentRecipeRules.Material("FineWood", 10), new EquipmentRecipeRules.Material("Silver", 8)),
        Focus("MW_FocusVeilglow", "Veilglow Focus", "ShieldCarapaceBuckler", 0xB496DCFF, 1.25f, 10, new EquipmentRecipeRules.Material("Carapace", 16), new EquipmentRecipeRules.Material("ScaleHide", 3), new EquipmentRecipeRules.Material("Eitr", 10))
    });
    /// <summary>
    /// Veilglow takes its orb from Eitr; every other focus takes it from SurtlingCore.
    /// </summary>
    public static string OrbDonor(ItemDef row) => row.Prefab == "MW_FocusVeilglow" ? "Eitr" : "SurtlingCore";
    // Stretches the tint's channels so the darkest sits near zero and the
    // brightest at full; a colour with no spread to widen keeps
    // uint.MaxValue.
    public static uint Glow(uint tint)
    {
        // For channels (200, 100, 40): high 200, low 40*3/4 = 30, so red (200-30)*255/170 = 255,
        // green 70*255/170 = 105, blue 10*255/170 = 15. Input alpha is ignored; output alpha is
        // always 255.
        int red = (int)((tint >> 24) & 255), green = (int)((tint >> 16) & 255), blue = (int)((tint >> 8) & 255);
        int high = Math.Max(red, Math.Max(green, blue));
        int low = Math.Min(red, Math.Min(green, blue)) * 3 / 4;
        uint Channel(int value) => (uint)((value - low) * 255 / (high - low));
        // high <= low only when every channel is zero, where the guard avoids dividing by zero; an
        // even grey stretches to 255 per channel, which equals uint.MaxValue too.
        return high <= low ? uint.MaxValue : (Channel(red) << 24) | (Channel(green) << 16) | (Channel(blue) << 8) | 255u;
    }

    public static void HideRenderer(System.Type type, System.Action hide)
    {
        if (typeof(UnityEngine.MeshRenderer).IsAssignableFrom(type) ||
            typeof(UnityEngine.SkinnedMeshRenderer).IsAssignableFrom(type)) hide();
    }

    public static HashSet<TEffect> Desired<TOwner, TEffect>(HashSet<TEffect> effects, HashSet<TOwner> owners,
        TOwner owner, TEffect effect, string prefab, bool player, bool inInventory, bool alive) where TEffect : class
    {
        // Returns the same set, changed only for a living player with a non-null effect whose
        // focus is in the inventory.
        if (player && effect != null && HiddenBonus(prefab, inInventory, alive)) { effects.Add(effect); owners.Add(owner); }
        return effects;
    }
    public static void Destroy<TOwner>(HashSet<TOwner> owners, TOwner owner) => owners.Remove(owner);
    public static void Teardown<TOwner>(HashSet<TOwner> owners, System.Action unpatch, System.Action<TOwner> reconcile)
    {
        unpatch();
        // Owners are copied before iterating so reconcile may change the set, and the set is
        // cleared even if a reconcile throws.
        try { foreach (TOwner owner in owners.ToArray()) reconcile(owner); } finally { owners.Clear(); }
    }

    public static bool HiddenBonus(string prefab, bool inInventory, bool alive) => inInventory && alive && Definitions.Any(row => row.Prefab == prefab);
}
