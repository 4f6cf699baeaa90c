/*
 * Runs a fist attack of up to StrikeCount swings. At start it takes the owner's current attack and
 * one target in front within Range, then swings at once and again each Interval. It pays the
 * attack's stamina only for swings after the first.
 */
using UnityEngine;

namespace CyriBex.Equipment
{
    public sealed class FlurryMove : MoveBase
    {
        private Attack _swing;
        private Character _target;
        private int _strikes;
        private float _nextAt;

        public override string Name
        {
            get { return SecondaryRules.AttackName(WeaponFamily.Fist); }
        }

        public override bool BlocksAttacks
        {
            get { return true; }
        }

        protected override void OnStart()
        {
            _swing = Owner.m_currentAttack;
            var center = Owner.GetCenterPoint();
            _target = MoveCombat.First(Owner, center, Owner.transform.forward, FlurryRules.Range, false);
            Swing();
        }

        protected override bool OnUpdate(float dt)
        {
            // The move ends when the weapon is gone, the owner is staggered, knocked back or
            // dodging, or no attack was captured; between swings it returns true to keep waiting.
            if (!WeaponHeld() || Owner.IsStaggering() || Owner.IsKnockedBack() || Owner.InDodge() || _swing == null)
                return false;
            if (Time.time < _nextAt)
                return true;

            float cost = Mathf.Max(0f, _swing.GetAttackStamina());
            if (!FlurryRules.CanContinue(_strikes, Owner.GetStamina(), cost))
                return false;
            if (cost > 0f)
                Owner.UseStamina(cost);
            Swing();
            // Swing counts the strike before this check, so strikes land at 0, 0.4 and 0.8 seconds
            // and false follows the third.
            return _strikes < FlurryRules.StrikeCount;
        }

        private void Swing()
        {
            _strikes++;
            _nextAt = Time.time + FlurryRules.Interval;
            var transform = _swing.GetAttackOrigin();
            var owner = Owner.GetZDOID();
            Weapon.m_shared.m_triggerEffect.Create(transform.position, transform.rotation, transform, 1f, -1, owner);
            _swing.m_triggerEffect.Create(transform.position, transform.rotation, transform, 1f, -1, owner);
            Owner.AddNoise(_swing.m_attackHitNoise);
            // Effects and noise play on every swing, but if no target was found at start nothing
            // is hit; the target is never chosen again.
            if (_target == null)
                return;

            var aim = _target.GetCenterPoint();
            var offset = aim - Owner.GetCenterPoint();
            // Reach is rechecked each swing, so a target that moved beyond Range or behind the
            // owner is missed.
            if (!FlurryRules.InReach(offset.magnitude, Vector3.Dot(Owner.transform.forward, offset)))
                return;
            if (Strike(_target, FlurryRules.DamageShare, aim, offset, WeaponFamily.Fist,
                FlurryRules.Finisher(_strikes)))
                _swing.m_hitEffect.Create(aim, Quaternion.identity);
        }
    }
}
