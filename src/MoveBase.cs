/*
 * Defines the lifecycle every move follows: Start binds owner and weapon and runs OnStart, Update
 * is polled with the frame time until it returns false, and End destroys any objects the move
 * registered with Track. MoveBase also supplies the shared weapon-held check and Strike, which
 * applies one hit and charges skill and durability once per move.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Equipment;

public interface IMove
{
    Player Owner { get; }
    string Name { get; }
    bool BlocksAttacks { get; }
    void Start(Player player, ItemDrop.ItemData weapon);
    bool Update(float dt);
    void End();
}

public abstract class MoveBase : IMove
{
    public Player Owner { get; private set; }
    public ItemDrop.ItemData Weapon { get; private set; }
    public abstract string Name { get; }
    public virtual bool BlocksAttacks => false;
    public float Elapsed { get; private set; }
    public int SpawnedCount => _spawned.Count;

    private readonly List<Object> _spawned = new();
    private bool _ended, _hitLanded;

    public void Start(Player player, ItemDrop.ItemData weapon) { Owner = player; Weapon = weapon; OnStart(); }
    public bool Update(float dt)
    {
        // A move stops once ended, when the owner is missing or dead, or when this peer no longer
        // owns the owner's network object.
        if (_ended || Owner == null || Owner.IsDead() || !MoveCombat.Owned(Owner)) return false;
        // Elapsed is advanced before OnUpdate, so subclasses see time that includes the current
        // frame.
        Elapsed += dt; return OnUpdate(dt);
    }
    public void End()
    {
        // End is idempotent; a second call finds _ended set and does nothing.
        if (_ended) return; _ended = true;
        foreach (var obj in _spawned) if (obj != null) Object.Destroy(obj);
        _spawned.Clear();
    }
    protected abstract void OnStart();
    protected abstract bool OnUpdate(float dt);
    protected bool WeaponHeld() => Weapon != null && MoveRules.WeaponUsable(Owner.GetCurrentWeapon() == Weapon, Weapon.m_shared.m_useDurability, Weapon.m_durability);
    protected T Track<T>(T obj) where T : Object { if (obj != null) _spawned.Add(obj); return obj; }
    protected bool Strike(Character target, float factor, Vector3 point, Vector3 direction, WeaponFamily family, bool flurryFinisher = false)
    {
        if (!MoveCombat.Hit(Owner, Weapon, target, factor, point, direction, true, family, flurryFinisher)) return false;
        // Only the first landed hit of a move raises skill and drains durability; later hits only
        // play the effect.
        if (!_hitLanded)
        {
            _hitLanded = true;
            Owner.RaiseSkill(Weapon.m_shared.m_skillType, 1);
            if (Weapon.m_shared.m_useDurability) Weapon.m_durability -= Weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }
        Weapon.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1, -1, default);
        return true;
    }
}
