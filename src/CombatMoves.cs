/*
 * Implements the concrete secondary moves that the MoveBase lifecycle drives: each subclass does
 * its work in OnStart, then OnUpdate is polled with the frame time and the move stays active while
 * it returns true. RangedMove deals no damage itself and only waits, either for a surge window or
 * for a projectile that MoveCombat.Enhance links to it through Used and Flight. The area, contact
 * and lunge moves find targets with MoveCombat queries and deal damage through MoveBase.Strike,
 * which adds the once-per-move skill raise and durability drain. CleavingArcMove calls
 * MoveCombat.Hit directly and raises the skill itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Equipment;

public sealed class RangedMove : MoveBase
{
    public readonly WeaponFamily Family;
    public bool Used;
    public Projectile Flight;

    public RangedMove(WeaponFamily family) { Family = family; }
    public override string Name => SecondaryRules.AttackName(Family);
    protected override void OnStart() {}
    protected override bool OnUpdate(float dt)
    {
        // Ends the move when the weapon has been swapped, unless a projectile is already tracked
        // in Flight.
        if (Owner.GetCurrentWeapon() != Weapon && Flight == null) return false;
        if (Family == WeaponFamily.Staff) return MoveRules.SurgeActive(Elapsed);
        // After launch the move lasts until the tracked projectile reports a hit; once Flight is
        // gone it ends.
        if (Used) return Flight != null && !Flight.m_didHit;
        // Before launch a spear waits at most ReleaseWait (1.5 s) of elapsed time; bow and
        // crossbow keep waiting until Used is set or the weapon changes.
        return Family != WeaponFamily.Spear || Elapsed < MoveRules.ReleaseWait;
    }
}

public sealed class AreaMove : MoveBase
{
    public override string Name => SecondaryRules.AttackName(_family);
    public override bool BlocksAttacks => true;
    private readonly WeaponFamily _family; private int _next; private Vector3 _origin, _forward;
    public AreaMove(WeaponFamily family) { _family = family; }
    protected override void OnStart()
    {
        // Origin and facing are captured once, so later pulses of non-atgeir families stay
        // anchored where the move began; calling PulseDue here fires any pulse due at zero
        // elapsed, such as the first sledge ring.
        _origin = Owner.GetCenterPoint(); _forward = Owner.transform.forward; PulseDue();
    }
    protected override bool OnUpdate(float dt)
    {
        if (!WeaponHeld()) return false; PulseDue();
        return _next < MoveRules.PulseCount(_family);
    }
    private void PulseDue()
    {
        int count = MoveRules.PulseCount(_family);
        // The loop lets a long frame fire every pulse whose time has passed, not just one; a
        // weapon dropped mid-loop stops the remaining pulses.
        while (_next < count && Elapsed >= MoveRules.PulseTime(_family, _next) && WeaponHeld())
        {
            var hit = _next++;
            // The atgeir sweep follows the owner's current position; other families reuse the
            // start position.
            var origin = _family == WeaponFamily.Atgeir ? Owner.GetCenterPoint() : _origin;
            float outer = MoveRules.PulseRadius(_family, hit);
            // Sledge pulses form expanding rings: pulse 1 with outer 5 and inner 3 hits only
            // targets beyond 3 m and up to 5 m, so a ring does not repeat the previous one; -1
            // lets the first pulse include distance zero.
            float inner = _family == WeaponFamily.Sledge && hit > 0 ? MoveRules.PulseRadius(_family, hit - 1) : -1;
            // Iterates a copy so the loop is unaffected if the shared character list changes while
            // hits are dealt.
            foreach (var target in new List<Character>(Character.GetAllCharacters()))
            {
                if (!MoveCombat.Eligible(Owner, target)) continue;
                var delta = target.GetCenterPoint() - origin;
                // Horizontal distance and vertical offset are tested separately, against the
                // radius and against the height band.
                float height = delta.y; delta.y = 0;
                if (MoveRules.InArea(delta.magnitude, height, Vector3.Dot(_forward, delta), outer, inner, _family == WeaponFamily.Greatsword)
                    && MoveCombat.Visible(origin, target.GetCenterPoint())) Strike(target, MoveRules.PulseFactor(_family, hit), target.GetCenterPoint(), delta, _family);
            }
            // The hit effect plays at the pulse origin once per pulse, whether or not anything was
            // struck.
            Weapon.m_shared.m_hitEffect.Create(origin, Quaternion.identity, null, 1, -1, default);
        }
    }
}

public sealed class ContactMove : MoveBase
{
    private readonly WeaponFamily _family;
    public ContactMove(WeaponFamily family) { _family = family; }
    public override string Name => SecondaryRules.AttackName(_family);
    protected override void OnStart()
    {
        var origin = Owner.GetCenterPoint();
        var direction = (MoveCombat.AimPoint(Owner, MoveRules.Reach(_family)) - origin).normalized;
        // Only the sword borrows the owner's current melee attack for its trigger effects, hit
        // effect and noise; other families get null and skip those.
        Attack attack = _family == WeaponFamily.Sword ? Owner.m_currentAttack : null;
        if (attack != null) { attack.GetMeleeAttackDir(out var hostPoint, out var hostDir); var host = Quaternion.LookRotation(hostDir); Weapon.m_shared.m_triggerEffect.Create(hostPoint.position, host, hostPoint, 1, -1, Owner.GetZDOID()); attack.m_triggerEffect.Create(hostPoint.position, host, hostPoint, 1, -1, Owner.GetZDOID()); }
        var target = MoveCombat.First(Owner, origin, direction, MoveRules.Reach(_family), _family == WeaponFamily.Sword);
        // A miss still ends the move, since OnUpdate always returns false.
        if (target == null) return;
        var point = target.GetCenterPoint();
        if (Strike(target, MoveRules.DamageFactor(_family), point, direction, _family) && attack != null)
        {
            attack.m_hitEffect.Create(point, Quaternion.identity, null, 1, -1, Owner.GetZDOID()); Owner.AddNoise(attack.m_attackHitNoise);
        }
    }
    protected override bool OnUpdate(float dt) => false;
}

public sealed class ShadowLungeMove : MoveBase
{
    private Vector3 _direction;
    public override string Name => SecondaryRules.AttackName(WeaponFamily.Knife);
    public override bool BlocksAttacks => true;
    protected override void OnStart() { _direction = (MoveCombat.AimPoint(Owner, MoveRules.LungeRange) - Owner.GetCenterPoint()).normalized; }
    protected override bool OnUpdate(float dt)
    {
        if (!WeaponHeld()) return false;
        // Elapsed already includes dt, so step is this frame's share of LungeRange; for example dt
        // 0.05 early in the lunge gives 6 × 0.05 / 0.2 = 1.5 m.
        float step = MoveRules.TravelStep(Elapsed, dt, MoveRules.LungeRange, MoveRules.LungeSeconds);
        var origin = Owner.GetCenterPoint();
        var target = MoveCombat.First(Owner, origin, _direction, step + MoveRules.ContactRadius, out var distance, false);
        // Keep the body outside the target's radius; remaining dt movement is
        // suppressed after a hit so the weapon trade still occurs beside it.
        float travel = MoveRules.LungeStop(step, target == null ? -1 : distance);
        float done = MoveCombat.Travel(Owner, _direction, travel);
        if (target != null) { Strike(target, MoveRules.DamageFactor(WeaponFamily.Knife), target.GetCenterPoint(), _direction, WeaponFamily.Knife); return false; }
        // Continues only while time remains and Travel moved the full step; a shorter move means
        // geometry blocked the body.
        return Elapsed < MoveRules.LungeSeconds && done >= step;
    }
}

public sealed class CleavingArcMove : MoveBase
{
    public override string Name => SecondaryRules.AttackName(WeaponFamily.Axe);
    private readonly CleavingArcHits _hits = new();
    protected override void OnStart()
    {
        // Does nothing if the weapon was swapped before start; this single pass is the whole move.
        if (Owner.GetCurrentWeapon() != Weapon) return;
        var origin = Owner.GetCenterPoint();
        var forward = Owner.transform.forward; forward.y = 0;
        // The factor is 0.85 times the weapon attack's damage multiplier, or 0.85 when the weapon
        // has no attack.
        float damage = 0.85f * (Weapon.m_shared.m_attack?.m_damageMultiplier ?? 1);
        bool any = false;
        foreach (var target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!MoveCombat.Eligible(Owner, target)) continue;
            var center = target.GetCenterPoint(); var delta = center - origin; float height = delta.y; delta.y = 0;
            // _hits accepts or rejects each target from its instance id, horizontal distance,
            // height and facing cosine; MoveCombat.Hit runs only when it accepts and the line is
            // clear.
            if (MoveCombat.Visible(origin, center) && _hits.TryHit(target.GetInstanceID(), delta.magnitude, height, Vector3.Dot(forward.normalized, delta.normalized))
                && MoveCombat.Hit(Owner, Weapon, target, damage, center, delta, true, WeaponFamily.Axe))
            { any = true; Weapon.m_shared.m_hitEffect.Create(center, Quaternion.identity, null, 1, -1, default); }
        }
        // Skill is raised once per move and only if at least one target was hit; noise is added
        // even on a miss.
        if (any) Owner.RaiseSkill(Weapon.m_shared.m_skillType, 1);
        Owner.AddNoise(Weapon.m_shared.m_secondaryAttack.m_attackHitNoise);
    }
    protected override bool OnUpdate(float dt) => false;
}
