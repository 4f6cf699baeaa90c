/*
 * Carries out Skyward Thrust on networked characters and keeps each target's launch state on its
 * ZDO: launcher id, start time, landing time and a one-use follow-up flag. AcceptThrust screens an
 * incoming hit. LandThrust then either staggers the target or launches it and records that state,
 * which HoldsAction, CanBoost and TakeFollowup read while it lasts. Times are network seconds
 * scaled to milliseconds, and reads and writes go through OwnedZdo, so only the owning peer
 * touches the state.
 */
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class SkywardThrust
    {
        private static readonly int SupportKey = "mw_skyward_support".GetStableHashCode();
        private static readonly int StartKey = "mw_skyward_start".GetStableHashCode();
        private static readonly int LandKey = "mw_skyward_land".GetStableHashCode();
        private static readonly int FollowupKey = "mw_skyward_followup".GetStableHashCode();
        private const string LauncherKey = "mw_skyward_launcher";

        private static long Now
        {
            get { return (long)(ZNet.instance.GetTimeSeconds() * 1000.0); }
        }

        /// <summary>
        /// Writes only when the owner's stored value differs, so repeated calls with the same value
        /// send no update.
        /// </summary>
        internal static void Publish(Player player, bool supported)
        {
            ZDO zdo = OwnedZdo(player);
            if (zdo != null && zdo.GetBool(SupportKey, false) != supported)
                zdo.Set(SupportKey, supported);
        }

        internal static bool Supports(Character target)
        {
            return target.m_nview?.GetZDO()?.GetBool(SupportKey, false) ?? false;
        }

        internal static bool AcceptThrust(Character target, HitData hit, long sender)
        {
            Player player = hit.GetAttacker() as Player;
            if (!FromPeer(player, sender) || !MoveCombat.Eligible(player, target)) return false;
            // Player targets are accepted only when both the attacker and the target have
            // published support.
            if (target.IsPlayer() && (!Supports(player) || !Supports(target))) return false;
            return MoveCombat.Visible(player.GetCenterPoint(), target.GetCenterPoint());
        }

        internal static void LandThrust(Character target, ZDO zdo, HitData hit)
        {
            if (target.GetHealth() <= 0f) return;
            Rigidbody body = target.m_body;
            // Dead targets are left alone. Targets without free, gravity-driven physics, and those
            // SkywardRules.Heavy flags, are only staggered.
            if (body == null || body.isKinematic || !body.useGravity || target.IsFlying()
                || target.IsSwimming() || target.IsAttached()
                || SkywardRules.Heavy(target.IsPlayer(), target.IsBoss(), body.mass, target.GetHeight()))
            {
                target.Stagger(hit.m_dir);
                return;
            }

            // The landing time is reset to 0 and the follow-up flag is armed, so each new launch
            // opens a fresh follow-up window.
            zdo.Set(LauncherKey, hit.GetAttacker().GetZDOID());
            zdo.Set(StartKey, Now);
            zdo.Set(LandKey, 0L);
            zdo.Set(FollowupKey, true);

            if (target is Humanoid humanoid && humanoid.m_currentAttack != null)
            {
                Attack attack = humanoid.m_currentAttack;
                humanoid.m_currentAttack = null;
                attack.m_attackKillsSelf = false;
                attack.Stop();
            }

            target.SetMoveDir(Vector3.zero);
            target.m_rootMotion = Vector3.zero;
            Vector3 launch = body.linearVelocity;
            // Horizontal velocity is kept and only the vertical part is replaced: with a gravity y
            // of -9.81, the target rises at 4.905.
            launch.y = SkywardRules.LaunchSpeed(Physics.gravity.y);
            target.SetVelocity(launch);
            target.ResetGroundContact();
            target.m_lastGroundTouch = 1f;
            target.m_jumpTimer = 0f;
            target.UpdateBodyFriction();
        }

        internal static bool HoldsAction(Character target)
        {
            ZDO zdo = OwnedZdo(target);
            // Landing may record the landing time as a side effect, so this same call can end the
            // hold.
            return zdo != null && zdo.GetLong(StartKey, 0L) != 0L
                && zdo.GetLong(LandKey, 0L) == 0L && Landing(target, zdo, Now) == 0L;
        }

        internal static bool CanBoost(Character target, HitData hit, long sender, bool openingThrust)
        {
            if (openingThrust || hit.m_hitType != HitData.HitType.PlayerHit
                || hit.m_skill == Skills.SkillType.None)
                return false;
            ZDO zdo = OwnedZdo(target);
            if (zdo == null || !zdo.GetBool(FollowupKey, false)) return false;
            long start = zdo.GetLong(StartKey, 0L);
            if (start == 0L) return false;
            long now = Now;
            long landing = Landing(target, zdo, now);
            Player player = hit.GetAttacker() as Player;
            // Before landing, the window is 1600 + 450 = 2050 ms from the start; after a landing
            // at 1200 ms, it closes at 1650 ms. The hitter must be the sender's own player and the
            // recorded launcher.
            return SkywardRules.CanFollowUp(now - start, landing == 0L ? SkywardRules.MaxFlightMs : landing - start,
                true, FromPeer(player, sender) && player.GetZDOID() == zdo.GetZDOID(LauncherKey), openingThrust);
        }

        internal static bool TakeFollowup(ZDO zdo)
        {
            // Consumes the flag, so at most one follow-up counts per launch, and a second call
            // returns false.
            if (!zdo.GetBool(FollowupKey, false)) return false;
            zdo.Set(FollowupKey, false);
            return true;
        }

        private static long Landing(Character target, ZDO zdo, long now)
        {
            long landing = zdo.GetLong(LandKey, 0L);
            if (landing != 0L) return landing;
            long start = zdo.GetLong(StartKey, 0L);
            if (SkywardRules.Airborne(now - start, target.IsOnGround(), target.GetVelocity().y <= 0f)
                && !target.IsSwimming())
                return 0L;
            // Landing time is capped at the flight limit: a start of 1000 and a now of 3000 record
            // 2600. Once stored, later calls return it unchanged.
            landing = System.Math.Min(now, start + SkywardRules.MaxFlightMs);
            zdo.Set(LandKey, landing);
            return landing;
        }

        private static bool FromPeer(Player player, long sender)
        {
            return player != null && player.m_nview?.GetZDO()?.GetOwner() == sender;
        }

        private static ZDO OwnedZdo(Character target)
        {
            ZNetView view = target == null ? null : target.m_nview;
            return view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
        }
    }
}
