/*
 * Turns pack definitions into usable gear: Configure rewrites an item's shared data and gives it a
 * carry-weight equip effect. The effect is cached per prefab, so every item of that prefab shares
 * one effect object. Init hands the cache's Clear to Ledger under the name "pack effects".
 */
using System.Collections.Generic;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment;

public static class PackItems
{
    static readonly Dictionary<string, SE_Stats> Effects = new Dictionary<string, SE_Stats>();

    public static void Init() => Ledger.Add("pack effects", Effects.Clear);

    public static void Configure(ItemDef row, GameObject item, ItemDrop.ItemData.SharedData shared)
    {
        // Items of other families, and prefabs that PackRules does not know, are left untouched.
        if (row.Family != PackItemRules.Family || !PackRules.TryGet(row.Prefab, out var pack)) return;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
        shared.m_description = PackRules.Description(pack);
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_useDurability = false;
        shared.m_value = 0;
        shared.m_weight = PackItemRules.Weight(pack.Rows);
        // Clearing the set fields keeps the pack out of any armor set bonus.
        shared.m_setName = "";
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;
        // Under Unity's rules a destroyed object compares equal to null, so a cached entry whose
        // object is gone is rebuilt rather than reused.
        if (!Effects.TryGetValue(row.Prefab, out SE_Stats effect) || effect == null)
        {
            effect = LedgerTrack.Object(ScriptableObject.CreateInstance<SE_Stats>(),
                "pack effect");
            effect.name = PackItemRules.EffectName(row.Prefab);
            effect.m_name = row.Title;
            effect.m_addMaxCarryWeight = pack.Carry;
            Effects[row.Prefab] = effect;
        }
        shared.m_equipStatusEffect = effect;
        // The attach_skin child is hidden only when the item model has one.
        var skin = item.transform.Find("attach_skin");
        if (skin != null) DropPrefabVisuals.Hide(skin.gameObject);
    }
}
