// Stand-in for the game's Player: the humanoid a person plays. It adds food, custom data, skills, the
// queue of equip/unequip/reload actions, dodging, bow draw, and building with a hammer's pieces.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid }
    public enum RequirementMode { CanBuild }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;

        /// <summary>A food can be eaten again once half of its time has run out.</summary>
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime * 0.5f;
    }

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration, m_time;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    /// <summary>Inactive holder: ghosts are copies of pieces that must not wake (no network object, no support).</summary>
    private static GameObject s_ghostRoot;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public string m_actionAnimation;
    public bool m_attackHold, m_blocking, m_secondaryAttack, m_run, m_isLoading, m_dodgeInvincibleCached, m_noPlacementCost;
    public Vector3 m_queuedDodgeDir;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f, m_nearFireTimer, m_lastCombatTimer, m_lastToolUseTime, m_placePressedTime, m_maxCarryWeight = 200f,
        m_dodgeStaminaUse = 10f, m_equipDuration = 0.5f, m_swimStaminaDrain = 5f;
    public int m_placeRayMask, m_placeWaterRayMask, m_removeRayMask, m_manualSnapPoint = -1;
    public GameObject m_placementGhost, m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public CraftingStation m_currentStation;

    private float m_placeRotationDegrees = 22.5f, m_placeDelay = 0.4f, m_removeDelay = 0.25f, m_stealthFactor;
    private int m_placeRotation;
    private bool m_inDodge, m_dodgeInvincible;
    private const float DodgeClipLength = 0.8f;
    private float m_dodgeTime;
    internal bool m_weaponLoaded;
    private Piece m_hoveringPiece;
    private readonly List<Food> m_foods = new List<Food>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    public bool PlacementCostDisabled => m_noPlacementCost;

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetPlayer(long playerId) => s_players.Find(p => p.GetPlayerID() == playerId);

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        s_players.Add(this);
        m_skills = new Skills { m_player = this };
        m_inventory.m_onChanged = OnInventoryChanged;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_playerID, ZNet.GetUID());
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>This player becomes the local player and puts on what it wore.</summary>
    public void OnSpawned()
    {
        m_localPlayer = this;
        EquipInventoryItems();
    }

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        UpdateWearNTearHover();
        UpdatePlacement(true, Time.deltaTime);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        m_lastCombatTimer += dt;
        // The time since the player was last within a fire's area.
        m_nearFireTimer = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Fire) != null ? 0f : m_nearFireTimer + dt;
        m_blockTimer = m_blocking ? (m_blockTimer < 0f ? 0f : m_blockTimer + dt) : -1f;
        UpdateFood(dt, false);
        UpdateActionQueue(dt);
        UpdateWeaponLoading(GetCurrentWeapon(), dt);
        UpdateDodge(dt);
        UpdateStealth(dt);
        CheckRun(m_moveDir, dt);
        UpdateSwimStamina(dt);
        if (this != m_localPlayer || IsDead()) return;
        UpdateEnvStatusEffects(dt);
        PlayerAttackInput(dt);
    }

    // ---- identity and state ----
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    /// <summary>
    /// This gives the GameObject's name, while the game's player reads the name stored for it in
    /// its network data.
    /// </summary>
    public string GetPlayerName() => name;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public List<Food> GetFoods() => m_foods;
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public float GetEquipmentHomeItemModifier() => 0f;
    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
    public bool CanMove() => !IsDead() && !IsStaggering() && !InDodge();
    public bool InDodge() => m_inDodge;
    /// <summary>
    /// This is always false here, while the game's character reports true when it is inside a
    /// dungeon's interior.
    /// </summary>
    public bool InInterior() => false;
    public bool InMinorAction() => m_actionQueue.Count > 0;
    private bool InMinorActionSlowdown() => m_actionQueue.Count > 0 && m_actionAnimation == "equipping";
    /// <summary>
    /// This is always false here, while the game's player reports a chained attack that is waiting
    /// to follow the current one.
    /// </summary>
    public bool HaveQueuedChain() => false;
    public bool IsWeaponLoaded() => m_weaponLoaded;
    public bool NoCostCheat() => m_noPlacementCost;
    public override bool IsBlocking() => m_blocking;
    public override bool IsDodgeInvincible() => m_dodgeInvincible;
    public override bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public Quaternion GetLookYaw() => Quaternion.Euler(0f, (m_eye != null ? m_eye : transform).rotation.eulerAngles.y, 0f);
    public Vector3 GetAimDir(Vector3 fromPoint) => (m_eye != null ? m_eye : transform).forward;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * GetHeight();
    /// <summary>
    /// This is empty here, while the game's player turns its eye to the look direction each frame.
    /// </summary>
    public void UpdateEyeRotation() { }

    public int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_setName == setName) count++;
        return count;
    }

    // ---- health, stamina, eitr, food ----
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_health; stamina = m_maxStamina; eitr = m_maxEitr;
        foreach (Food food in m_foods) { hp += food.m_health; stamina += food.m_stamina; eitr += food.m_eitr; }
    }

    public override float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }
    public override float GetMaxStamina() { GetTotalFoodValue(out _, out float stamina, out _); return stamina; }
    public override float GetMaxEitr() { GetTotalFoodValue(out _, out _, out float eitr); return eitr; }

    public override void UseEitr(float v) { base.UseEitr(v); }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        return food == null || food.CanEatAgain();
    }

    /// <summary>Adds the food, or refreshes it when the same food is already eaten.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null) { food = new Food(); m_foods.Add(food); }
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food; food.m_stamina = item.m_shared.m_foodStamina; food.m_eitr = item.m_shared.m_foodEitr;
        return true;
    }

    public void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (Food food in m_foods.ToArray())
        {
            food.m_time -= dt;
            if (food.m_time <= 0f) m_foods.Remove(food);
        }
        if (GetHealth() > GetMaxHealth()) SetHealth(GetMaxHealth());
    }

    private bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_food > 0f && !CanEat(item, true)) return false;
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        return effect == null || (!m_seman.HaveStatusEffect(effect.NameHash()) && !m_seman.HaveStatusEffectCategory(effect.m_category));
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        if (item.m_shared.m_food > 0f) EatFood(item);
        return base.ConsumeItem(inventory, item, checkWorldLevel);
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight + m_seman.GetMaxCarryWeightBonus();

    /// <summary>The armour of the worn pieces, then the status effects' changes.</summary>
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor(item.m_quality, item.m_worldLevel);
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }

    // ---- equipment and actions ----
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped && !IsItemEquiped(item)) EquipItem(item, false);
    }

    public override void SetupVisEquipment(VisEquipment visEq, bool isRagdoll) { base.SetupVisEquipment(visEq, isRagdoll); }

    /// <summary>Learns the names of the materials it carries.</summary>
    public void OnInventoryChanged()
    {
        if (m_isLoading) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = m_equipDuration });
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item, m_duration = m_equipDuration });
    }

    /// <summary>Plays the front action; when its time is up it is done and leaves the queue.</summary>
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) { m_actionAnimation = null; return; }
        MinorActionData action = m_actionQueue[0];
        m_actionAnimation = action.m_type == MinorActionData.ActionType.Reload ? null : "equipping";
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.Remove(action);
        m_actionAnimation = null;
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else if (action.m_type == MinorActionData.ActionType.Unequip) UnequipItem(action.m_item);
        else
        {
            UseEitr(action.m_item.m_shared.m_attack.m_reloadEitrDrain);
            m_weaponLoaded = true;
        }
    }

    public override void ClearActionQueue() { m_actionQueue.Clear(); m_actionAnimation = null; }

    /// <summary>A weapon that needs reloading gets a reload action when it is empty.</summary>
    private void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded || InAttack()) return;
        if (m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon, m_duration = weapon.m_shared.m_attack.m_reloadTime });
    }

    /// <summary>Running stops the actions waiting their turn.</summary>
    private bool CheckRun(Vector3 moveDir, float dt)
    {
        // No run stamina is used and no skill is raised here, while the game's run check drains
        // stamina for each second of running.
        if (!m_run || moveDir.magnitude < 0.1f || !HaveStamina()) return false;
        if (InMinorAction()) ClearActionQueue();
        return true;
    }

    /// <summary>Swimming on the move uses stamina: the drain, less the equipment's share, then the status effects'.</summary>
    private void UpdateSwimStamina(float dt)
    {
        if (!IsSwimming() || m_moveDir.magnitude < 0.1f) return;
        float use = m_swimStaminaDrain * dt * (1f + GetEquipmentSwimStaminaModifier());
        m_seman.ModifySwimStaminaUsage(use, ref use);
        UseStamina(use);
    }

    public void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw && !m_secondaryAttack) UpdateAttackBowDraw(weapon, dt);
        else if (m_attackHold && StartAttack(null, m_secondaryAttack)) m_lastCombatTimer = 0f;
    }

    /// <summary>Holding draws the bow; letting go shoots.</summary>
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (m_attackHold) { m_attackDrawTime = Mathf.Max(0f, m_attackDrawTime) + dt; return; }
        if (m_attackDrawTime <= 0f) return;
        if (StartAttack(null, false)) m_lastCombatTimer = 0f;
        m_attackDrawTime = 0f;
    }

    /// <summary>
    /// These equipment modifiers are fixed at zero here, while the game's player adds up the
    /// matching modifiers of the items it wears, so here the dodge and swim costs are never changed
    /// by gear.
    /// </summary>
    public float GetEquipmentAttackStaminaModifier() => 0f;
    public float GetEquipmentBlockStaminaModifier() => 0f;
    private float GetEquipmentDodgeStaminaModifier() => 0f;
    private float GetEquipmentMovementModifier() => 0f;
    private float GetEquipmentRunStaminaModifier() => 0f;
    private float GetEquipmentSwimStaminaModifier() => 0f;
    public float GetDodgeStaminaUse() => m_dodgeStaminaUse * (1f + GetEquipmentDodgeStaminaModifier());

    // ---- dodge, stealth, environment ----
    /// <summary>
    /// A queued dodge starts (invincible) when there is stamina for it: the animator enters the dodge state (using up its
    /// trigger) and the dodge ends when the clip has played out at the animator's speed.
    /// </summary>
    public void UpdateDodge(float dt)
    {
        if (m_inDodge)
        {
            m_dodgeTime += dt * (m_animator != null ? m_animator.speed : 1f);
            if (m_dodgeTime < DodgeClipLength) return;
            m_inDodge = false;
            if (m_animator != null) m_animator.Current = default;
            OnDodgeMortal();
            return;
        }
        if (m_queuedDodgeDir.sqrMagnitude <= 0f) return;
        Vector3 dir = m_queuedDodgeDir;
        m_queuedDodgeDir = Vector3.zero;
        float stamina = GetDodgeStaminaUse();
        if (!HaveStamina(stamina) || InAttack()) return;
        UseStamina(stamina);
        transform.rotation = Quaternion.LookRotation(dir);
        m_inDodge = m_dodgeInvincible = m_dodgeInvincibleCached = true;
        if (m_zanim != null) m_zanim.SetTrigger("dodge");
        m_dodgeTime = 0f;
        if (m_animator == null) return;
        int tag = ZSyncAnimation.GetHash("dodge");
        m_animator.SetBool(tag, false);
        m_animator.Current = new AnimatorStateInfo { tagHash = tag, length = DodgeClipLength };
    }

    public void OnDodgeMortal() { m_dodgeInvincible = false; }

    /// <summary>Crouching moves the stealth factor towards full.</summary>
    private void UpdateStealth(float dt)
    {
        m_stealthFactor = Mathf.MoveTowards(m_stealthFactor, IsCrouching() ? 1f : 0f, dt);
    }

    private void UpdateEnvStatusEffects(float dt)
    {
        if (EnvMan.IsFreezing())
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            m_seman.AddStatusEffect(SEMan.s_statusEffectFreezing);
        }
        else if (EnvMan.IsCold())
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
            m_seman.AddStatusEffect(SEMan.s_statusEffectCold);
        }
        else
        {
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
            m_seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
        }
    }

    public override void OnDeath()
    {
        base.OnDeath();
        m_foods.Clear();
    }

    // ---- building ----
    public Piece GetSelectedPiece() => InPlaceMode() ? m_rightItem.m_shared.m_buildPieces.GetSelectedPiece() : null;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    /// <summary>
    /// This is empty here, while the game's player switches the ghost's look between the valid and
    /// invalid placement appearance.
    /// </summary>
    public void SetPlacementGhostValid(bool valid) { }
    private float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;

    /// <summary>The piece the eye looks at, within reach.</summary>
    private void UpdateWearNTearHover()
    {
        m_hoveringPiece = InPlaceMode() && Physics.Raycast(GetEyePoint(), GetAimDir(GetEyePoint()), out RaycastHit hit, m_maxPlaceDistance, m_removeRayMask)
            ? hit.collider.GetComponentInParent<Piece>() : null;
    }

    /// <summary>With a hammer in hand: keeps the ghost of the selected piece and, on the attack button, places it or repairs.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        PieceTable table = m_rightItem.m_shared.m_buildPieces;
        Piece piece = table.GetSelectedPiece();
        if (piece == null) return;
        if (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            if (s_ghostRoot == null) { s_ghostRoot = new GameObject("PlacementGhosts"); s_ghostRoot.SetActive(false); }
            m_placementGhost = Instantiate(piece.gameObject, s_ghostRoot.transform);
            m_placementGhost.name = piece.gameObject.name;
        }
        UpdatePlacementGhost(false);
        if (!takeInput || ZInput.instance == null || !ZInput.GetButton("Attack") || Time.time - m_placePressedTime < m_placeDelay) return;
        m_placePressedTime = Time.time;
        if (piece.m_repairPiece) Repair(m_rightItem, piece);
        else if (TryPlacePiece(piece) && !NoCostCheat()) ConsumeResources(piece.m_resources);
    }

    /// <summary>Pays a placed piece's resources from the bag.</summary>
    private void ConsumeResources(Piece.Requirement[] resources)
    {
        if (resources == null) return;
        foreach (Piece.Requirement req in resources)
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
    }

    /// <summary>
    /// Any hit of the placement ray counts as valid here, and flashGuardStone, the hovered piece,
    /// the heightmap and the water surface go unused, while the game also tests the spot itself,
    /// for example for overlap or a ward that forbids building.
    /// </summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Piece piece = m_placementGhost.GetComponent<Piece>();
        bool water = piece != null && (piece.m_waterPiece || piece.m_noInWater);
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hovered, out Heightmap heightmap, out Collider waterSurface, water))
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementStatus = PlacementStatus.Valid;
    }

    /// <summary>
    /// This never finds snap points here, while the game's player looks for the closest pair of
    /// snap points between the ghost and nearby pieces within maxSnapDistance.
    /// </summary>
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b)
    {
        a = b = null;
        return false;
    }

    /// <summary>Casts the eye ray against the placement layers.</summary>
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        Vector3 eye = GetEyePoint();
        if (!Physics.Raycast(eye, GetAimDir(eye), out RaycastHit hit, m_maxPlaceDistance, water ? m_placeWaterRayMask : m_placeRayMask)) return false;
        point = hit.point; normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (NoCostCheat() || piece.m_resources == null) return true;
        foreach (Piece.Requirement req in piece.m_resources)
            if (req.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount) return false;
        return true;
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid || !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, NoCostCheat());
        UseStamina(GetBuildStamina());
        return true;
    }

    /// <summary>Builds the piece and records its creator; UpdatePlacement pays for it.</summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheat)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece built = placed.GetComponent<Piece>();
        if (built != null) built.SetCreator(GetPlayerID());
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear != null) wear.OnPlaced();
    }

    /// <summary>Repairs the piece under the eye with the tool.</summary>
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece hovering = GetHoveringPiece();
        WearNTear wear = hovering != null ? hovering.GetComponent<WearNTear>() : null;
        if (wear == null) return;
        if (wear.Repair())
        {
            UseStamina(GetBuildStamina());
            m_lastToolUseTime = Time.time;
        }
    }
}
