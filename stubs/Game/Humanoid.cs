// Stand-in for the game's Humanoid: a character with an inventory, hands and armour slots. EquipItem
// puts an item into its slot, UnequipItem takes it out, and the equipped items' status effects follow;
// StartAttack starts the current weapon's attack.
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    public ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem;
    public Attack m_currentAttack;
    public float m_attackDrawTime, m_useItemTime, m_blockTimer = -1f;
    public VisEquipment m_visEquipment;
    public bool m_hidHandsOnEat;
    public ItemDrop.ItemData.SharedData m_useItemVisual;
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    private ItemDrop.ItemData.AnimationState m_animationState;
    private Attack m_previousAttack;
    private float m_lastAttackStart = -1000f;
    private GameObject m_hoverObject;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        if (m_visEquipment == null) m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        UpdateEquipment(dt);
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(dt);
            if (m_currentAttack != null && m_currentAttack.IsDone()) { m_currentAttack.Stop(); m_previousAttack = m_currentAttack; m_currentAttack = null; }
        }
    }

    /// <summary>Swimming hides the hand items.</summary>
    private void UpdateEquipment(float dt)
    {
        // Only hides the hands while swimming, while the game's version also wears down equipped
        // items that lose durability over time, such as a lit torch.
        if (IsSwimming()) HideHandItems();
    }

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hoverObject;
    /// <summary>
    /// Does nothing in this stub, whereas the game's Humanoid plays an interact animation toward
    /// the target.
    /// </summary>
    public void DoInteractAnimation(GameObject target) { }
    public override bool InAttack() => m_currentAttack != null;
    public override float GetAttackSpeedFactorMovement() => 1f;
    public float GetTimeSinceLastAttack() => Time.time - m_lastAttackStart;

    /// <summary>The weapon in the right hand, else in the left, else bare hands.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem
        || item == m_chestItem || item == m_legItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state) { m_animationState = state; }

    public void SetUseHandVisual(GameObject prefab, float seconds)
    {
        m_useItemTime = seconds;
        if (m_visEquipment != null) m_visEquipment.SetRightItemVisual(prefab != null ? prefab.name.GetStableHashCode() : 0, 0);
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float min = weapon.m_shared.m_attack.m_drawDurationMin;
        return min > 0f ? Mathf.Clamp01(m_attackDrawTime / min) : 1f;
    }

    /// <summary>Starts the primary or secondary attack of the current weapon.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack())) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, GetTimeSinceLastAttack(), GetAttackDrawPercentage()))
            return false;
        m_currentAttack = attack;
        m_lastAttackStart = Time.time;
        return true;
    }

    /// <summary>Blocks with the current blocker: its block power comes off the hit, a parry (early block) blocks it all.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // Blocking here costs no stamina and plays no block effects, whereas the game's block
        // drains stamina in proportion to the damage stopped and fails when stamina runs out.
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float power = blocker.GetBlockPower(blocker.m_quality, GetSkillFactor(blocker.m_shared.m_skillType));
        if (parry) power *= blocker.m_shared.m_timedBlockBonus;
        float total = hit.GetTotalDamage();
        float blocked = Mathf.Min(total, power);
        bool staggered = AddStaggerDamage(parry ? 0f : blocked, hit.m_dir, hit);
        if (staggered) Stagger(hit.m_dir);
        hit.ApplyModifier(total > 0f ? (total - blocked) / total : 0f);
        ApplyDamage(hit, true, false, HitData.DamageModifier.Normal);
        return true;
    }

    // ---- equipment ----
    /// <summary>Puts the item into its slot, emptying whatever it cannot share the hands with.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item) || InAttack()) return false;
        if (IsSwimming() && item.m_shared.m_itemType != ItemType.Utility && item.m_shared.m_itemType != ItemType.Trinket) return false;
        if (item.m_shared.m_itemType == ItemType.Tool)
        {
            UnequipItem(m_rightItem, triggerEquipEffects);
            UnequipItem(m_leftItem, triggerEquipEffects);
            m_rightItem = item;
        }
        else if (item.m_shared.m_itemType == ItemType.Torch && m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemType.OneHandedWeapon)
        {
            UnequipItem(m_leftItem, triggerEquipEffects);
            m_leftItem = item;
        }
        else if (item.m_shared.m_itemType == ItemType.Shield)
        {
            if (m_rightItem != null && m_rightItem.m_shared.m_itemType != ItemType.OneHandedWeapon && m_rightItem.m_shared.m_itemType != ItemType.Torch)
                UnequipItem(m_rightItem, triggerEquipEffects);
            UnequipItem(m_leftItem, triggerEquipEffects);
            m_leftItem = item;
        }
        else if (item.IsWeapon())
        {
            UnequipItem(m_rightItem, triggerEquipEffects);
            // The left hand keeps only a shield or a torch, a shield only beside a one-handed weapon or torch.
            if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemType.Shield && m_leftItem.m_shared.m_itemType != ItemType.Torch)
                UnequipItem(m_leftItem, triggerEquipEffects);
            if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemType.Shield && item.m_shared.m_itemType != ItemType.OneHandedWeapon
                && item.m_shared.m_itemType != ItemType.Torch)
                UnequipItem(m_leftItem, triggerEquipEffects);
            if (item.m_shared.m_itemType == ItemType.Bow || item.m_shared.m_itemType == ItemType.TwoHandedWeapon
                || item.m_shared.m_itemType == ItemType.TwoHandedWeaponLeft)
                UnequipItem(m_leftItem, triggerEquipEffects);
            m_rightItem = item;
        }
        else if (item.m_shared.m_itemType == ItemType.Chest) { UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; }
        else if (item.m_shared.m_itemType == ItemType.Legs) { UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; }
        else if (item.m_shared.m_itemType == ItemType.Ammo || item.m_shared.m_itemType == ItemType.AmmoNonEquipable)
        {
            UnequipItem(m_ammoItem, triggerEquipEffects);
            m_ammoItem = item;
        }
        else if (item.m_shared.m_itemType == ItemType.Helmet) { UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; }
        else if (item.m_shared.m_itemType == ItemType.Shoulder) { UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; }
        else if (item.m_shared.m_itemType == ItemType.Utility) { UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; }
        else if (item.m_shared.m_itemType == ItemType.Trinket) { UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; }
        else return false;
        if (IsItemEquiped(item)) item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is accepted but nothing is played in this stub, while the game's
    /// Humanoid plays the item's unequip effects when it is true.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        if (item == m_ammoItem) m_ammoItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem,
            m_utilityItem, m_trinketItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem })
            UnequipItem(item, false);
    }

    /// <summary>Empties the hands, remembering their items; false when they were empty.</summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        ItemDrop.ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        if (right != null) m_hiddenRightItem = right;
        if (left != null) m_hiddenLeftItem = left;
        return true;
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = onlyRightHand ? null : m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
    }

    public void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        SetupAnimationState();
        UpdateEquipmentStatusEffects();
    }

    public void SetupAnimationState()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        SetAnimationState(weapon != null ? weapon.m_shared.m_animationState : ItemDrop.ItemData.AnimationState.Unarmed);
    }

    /// <summary>Shows the hand, armour and hidden (back) items on the visual equipment.</summary>
    public virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetItems(Hash(m_rightItem), Hash(m_leftItem), Hash(m_chestItem), Hash(m_shoulderItem), Hash(m_hiddenLeftItem), Hash(m_hiddenRightItem));
    }

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// <summary>The equipped items' effects, and each set's effect once enough of the set is worn.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        Dictionary<string, int> sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (item == null) continue;
            if (item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
            if (string.IsNullOrEmpty(item.m_shared.m_setName)) continue;
            sets[item.m_shared.m_setName] = (sets.TryGetValue(item.m_shared.m_setName, out int n) ? n : 0) + 1;
            if (item.m_shared.m_setStatusEffect != null && sets[item.m_shared.m_setName] >= item.m_shared.m_setSize) wanted.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (StatusEffect effect in m_equipmentStatusEffects)
            if (!ReferenceEquals(effect, null) && !wanted.Contains(effect)) m_seman.RemoveStatusEffect(effect.NameHash(), true);
        foreach (StatusEffect effect in wanted)
            if (!m_equipmentStatusEffects.Contains(effect) && effect != null) m_seman.AddStatusEffect(effect);
        m_equipmentStatusEffects = wanted;
    }

    // ---- use ----
    /// <summary>Eats or drinks a consumable, or equips (or unequips) anything else.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemType.Consumable)
        {
            if (!ConsumeItem(inventory, item, false)) return;
            if (m_zanim != null) m_zanim.SetTrigger("eat");
            SetUseHandVisual(item.m_dropPrefab, item.m_shared.m_foodEatAnimTime);
            return;
        }
        if (!item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Takes one of the item and starts its status effect.</summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }

    /// <summary>Stops the actions waiting their turn; a plain humanoid has none.</summary>
    public virtual void ClearActionQueue() { }
}
