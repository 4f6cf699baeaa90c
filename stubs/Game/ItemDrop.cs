// Stand-in for the game's ItemDrop: an item lying in the world, with ItemData (one item instance) and
// SharedData (the values every instance of a prefab shares).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Holds one item lying in the world and keeps it in step with its ZDO. Awake reads the saved item
/// record when the ZDO already has one, and otherwise lets the owner write it. SaveToZDO and
/// LoadFromZDO write and read a version byte followed by ItemData.Save's record. The ItemData
/// getters derive stats from the prefab's shared values plus a per-level bonus for each quality
/// above 1.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        if (zdo.GetByteArray(ZDOVars.s_itemData) != null) LoadFromZDO(-1, m_itemData, zdo);
        else if (zdo.IsOwner()) SaveToZDO(-1, m_itemData, zdo);
    }

    private static int DataKey(int index) => index < 0 ? ZDOVars.s_itemData : (index + "_itemData").GetStableHashCode();

    /// <summary>Writes the item as a version byte and one item record; index &lt; 0 is a loose drop.</summary>
    public static void SaveToZDO(int index, ItemData itemData, ZDO zdo)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write((byte)110);
        itemData.Save(pkg);
        zdo.Set(DataKey(index), pkg.GetArray());
        if (index >= 0 && itemData.m_dropPrefab != null)
            zdo.Set((index + "_item").GetStableHashCode(), itemData.m_dropPrefab.name.GetStableHashCode());
    }

    public static void LoadFromZDO(int index, ItemData itemData, ZDO zdo)
    {
        byte[] bytes = zdo.GetByteArray(DataKey(index));
        if (bytes == null || bytes.Length < 2) return;
        ZPackage pkg = new ZPackage(bytes);
        Version.Item version = (Version.Item)pkg.ReadByte();
        ItemData loaded = ItemData.Load(pkg, version).item;
        ItemData.SharedData shared = itemData.m_shared;
        GameObject prefab = itemData.m_dropPrefab;
        itemData.CopyFrom(loaded);
        if (loaded.m_dropPrefab == null) { itemData.m_dropPrefab = prefab; itemData.m_shared = shared; }
    }

    /// <summary>A newly made item starts at full durability.</summary>
    // Never inlined: the plug-in patches it, and the patched copy of CookingStation.SpawnItem may be compiled before it is patched.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool restore = false)
    {
        if (item != null && !restore) item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
    }

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Hands, Trophy, TwoHandedWeapon,
            TwoHandedWeaponLeft, Torch, Misc, Shoulder, Utility, Tool, Ammo, AmmoNonEquipable, Trinket
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, TwoHandedAxe, Atgeir, Bow, Crossbow, Knives, Staves, Greatsword, Torch, Shield, MagicItem, DualAxes
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f, m_lastAttackTime;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped, m_pickedUp, m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;

        /// <summary>A copy of the item that keeps the same SharedData.</summary>
        public ItemData Clone()
        {
            ItemData clone = (ItemData)MemberwiseClone();
            if (m_customData != null) clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        internal void CopyFrom(ItemData other)
        {
            m_shared = other.m_shared; m_dropPrefab = other.m_dropPrefab; m_stack = other.m_stack; m_quality = other.m_quality;
            m_variant = other.m_variant; m_worldLevel = other.m_worldLevel; m_durability = other.m_durability; m_crafterID = other.m_crafterID;
            m_crafterName = other.m_crafterName; m_equipped = other.m_equipped; m_pickedUp = other.m_pickedUp; m_cheated = other.m_cheated;
            m_customData = other.m_customData; m_gridPos = other.m_gridPos;
        }

        /// <summary>One item record: prefab hash, counts, durability, grid position, flags, crafter and custom data.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_dropPrefab != null ? Utils.GetPrefabName(m_dropPrefab).GetStableHashCode() : 0);
            pkg.Write(m_stack); pkg.Write(m_durability);
            pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_quality); pkg.Write(m_variant); pkg.Write(m_worldLevel);
            pkg.Write(m_equipped); pkg.Write(m_pickedUp); pkg.Write(m_cheated);
            pkg.Write(m_crafterID); pkg.Write(m_crafterName ?? "");
            pkg.Write(m_customData?.Count ?? 0);
            if (m_customData != null) foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }

        public static (int prefabHash, ItemData item) Load(ZPackage pkg, Version.Item version)
        {
            int prefab = pkg.ReadInt();
            ItemData item = new ItemData { m_stack = pkg.ReadInt(), m_durability = pkg.ReadSingle() };
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool(); item.m_pickedUp = pkg.ReadBool(); item.m_cheated = pkg.ReadBool();
            item.m_crafterID = pkg.ReadLong(); item.m_crafterName = pkg.ReadString();
            for (int i = pkg.ReadInt(); i > 0; i--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prototype = prefab != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prototype != null ? prototype.GetComponent<ItemDrop>() : null;
            if (drop != null) { item.m_dropPrefab = prototype; item.m_shared = drop.m_itemData.m_shared; }
            return (prefab, item);
        }

        private int Levels(int quality) => Mathf.Max(0, quality - 1);

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>
        /// The worldLevel argument is ignored in this stub, while the game's version also raises
        /// weapon damage with the world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Levels(quality));
            return damage;
        }

        /// <summary>
        /// worldLevel is ignored here too, while the game's version also adds armour for the world
        /// level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Levels(quality) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Levels(quality) * m_shared.m_blockPowerPerLevel;
        /// <summary>Base block power raised by up to half again with the skill factor (0 to 1).</summary>
        public float GetBlockPower(int quality, float skillFactor) => GetBaseBlockPower(quality) * (1f + 0.5f * skillFactor);
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Levels(quality) * m_shared.m_durabilityPerLevel;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public float GetDrawStaminaDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawStaminaDrain : 0f;
        public float GetDrawEitrDrain() => m_shared.m_attack != null ? m_shared.m_attack.m_drawEitrDrain : 0f;

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return IsWeapon() || t == ItemType.Tool || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest || t == ItemType.Legs
                || t == ItemType.Shoulder || t == ItemType.Ammo || t == ItemType.Utility || t == ItemType.Trinket || t == ItemType.Hands;
        }

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>The item's text with unlocalised tokens, one stat a line.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            // Lists only quality, durability, weight, total damage, stamina use, armour and block,
            // while the game's tooltip shows many more stats.
            SharedData s = item.m_shared;
            StringBuilder text = new StringBuilder(s.m_description ?? "");
            text.Append("\n$item_quality: <color=orange>" + qualityLevel + "</color>");
            if (s.m_useDurability)
                text.Append("\n$item_durability: <color=orange>" + Mathf.Round(item.m_durability) + "/" + item.GetMaxDurability(qualityLevel) + "</color>");
            text.Append("\n$item_weight: <color=orange>" + item.GetWeight(stackOverride) + "</color>");
            HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
            if (damage.GetTotalDamage() > 0f) text.Append("\n$inventory_damage: <color=orange>" + damage.GetTotalDamage() + "</color>");
            if (s.m_attack != null && s.m_attack.m_attackStamina > 0f)
                text.Append("\n$item_staminause: <color=orange>" + s.m_attack.m_attackStamina + "</color>");
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) text.Append("\n$item_armor: <color=orange>" + armor + "</color>");
            float block = item.GetBaseBlockPower(qualityLevel);
            if (block > 0f) text.Append("\n$item_blockarmor: <color=orange>" + block + "</color>");
            return text.ToString();
        }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "", m_dlc = "", m_setName = "";
            public ItemType m_itemType;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack(), m_secondaryAttack = new Attack();
            public Material m_armorMaterial;
            public float m_armor, m_armorPerLevel, m_blockPower, m_blockPowerPerLevel, m_attackForce, m_backstabBonus = 1f, m_durabilityDrain,
                m_useDurabilityDrain, m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen, m_foodEatAnimTime, m_timedBlockBonus = 1f,
                m_weight = 1f, m_attackStatusEffectChance = 1f, m_durabilityPerLevel, m_eitrRegenModifier, m_maxDurability = 100f;
            public int m_maxQuality = 1, m_maxStackSize = 1, m_setSize, m_toolTier, m_value, m_variants, m_hitVariant;
            public bool m_useDurability, m_blockable, m_dodgeable, m_questItem, m_tamedOnly, m_teleportable = true;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect, m_consumeStatusEffect, m_attackStatusEffect;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public EffectList m_hitEffect = new EffectList(), m_triggerEffect = new EffectList(), m_startEffect = new EffectList();
            public GameObject m_spawnOnHit, m_spawnOnHitTerrain;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}
