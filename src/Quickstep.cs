using System;
using System.Diagnostics;
using System.Globalization;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CyriBex.Equipment
{
    // A dodge becomes a short step of fixed length: the animation plays faster,
    // the root motion and walk velocity the controller adds each frame are
    // removed, and the same distance is carried by sweeping the capsule through
    // the world. The step itself is pure movement. Nothing here deals damage.
    public static class Quickstep
    {
        private static Setting<bool> _on;
        /// <summary>
        /// _seenDodge is set on the first frame the dodge state is verified, and _closed when the
        /// step window closes and the dodge end is delivered. Both are cleared by Begin and Stop.
        /// </summary>
        private static bool _stepping, _seenDodge, _closed,
            _speedSet, _mortalSuppressed, _holdLogged;
        /// <summary>
        /// Both speeds stay at 1 until a step first sees its dodge state. They are only read while
        /// _speedSet is true.
        /// </summary>
        private static float _savedSpeed = 1f, _targetSpeed = 1f,
            _elapsed, _travelled;
        private static Vector3 _dir = Vector3.forward;
        /// <summary>
        /// Zero means the mask has not been built yet. Move fills it on first use.
        /// </summary>
        private static int _solidMask;
        private static Player _player;
        /// <summary>
        /// Zero means the hash has not been looked up yet.
        /// </summary>
        private static int _dodgeTag;

        // Off when the transpile guard has disabled this feature, or the option
        // is unset or switched off.
        public static bool Enabled => !TranspileGuard.Off(typeof(Quickstep)) && _on != null && _on.Value;

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("quickstep", "Quickstep", false, SettingPolicy.Client, true);
            _on.Changed += OnToggle;

            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.quickstep"),
                typeof(Patches), "equipment quickstep");

            // Teardown stops any step without forcing the dodge end. A dodge end that was already
            // held back is still delivered by Stop.
            Ledger.Add("equipment quickstep state", () =>
            {
                Stop(false);
                if (_on != null) _on.Changed -= OnToggle;
                _on = null;
            });
        }

        // Switching the option off abandons a running step.
        private static void OnToggle() { if (!Enabled) Stop(false); }

        /// <summary>
        /// The hash is looked up once and cached. A hash that came back as 0 would be looked up
        /// again on every call.
        /// </summary>
        private static int DodgeTag()
        {
            if (_dodgeTag == 0) _dodgeTag = ZSyncAnimation.GetHash("dodge");
            return _dodgeTag;
        }

        // True while the animator is in, or transitioning into, a state tagged
        // dodge.
        private static bool Verified(Player player)
        {
            Animator anim = player == null ? null : player.m_animator;
            if (anim == null) return false;
            int tag = DodgeTag();
            bool transitioning = anim.IsInTransition(0);
            bool current = anim.GetCurrentAnimatorStateInfo(0).tagHash == tag;
            bool next = transitioning && anim.GetNextAnimatorStateInfo(0).tagHash == tag;
            return QuickstepRules.VerifiedDodge(transitioning, current, next,
                anim.GetBool(tag));
        }

        private static void Begin(Player player)
        {
            // A step of another player is abandoned first; a new trigger for the
            // same player restarts the step.
            if (_stepping && _player != player) Stop(true);

            // The queued dodge direction is flattened. If it is nearly zero (length under 0.01),
            // the facing direction is used instead.
            Vector3 dir = player.m_queuedDodgeDir;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = player.transform.forward;
                dir.y = 0f;
            }
            // With neither direction usable, no step starts. A step already running for this
            // player carries on unchanged.
            if (dir.sqrMagnitude < 0.0001f) return;

            // The sped-up speed is restored before _speedSet is cleared below. Otherwise a
            // restarted step would save the raised speed as its "prior" speed.
            if (_stepping) RestoreSpeed(player);
            _dir = dir.normalized;
            _elapsed = 0f;
            _travelled = 0f;
            _seenDodge = false;
            _closed = false;
            _speedSet = false;
            _mortalSuppressed = false;
            _holdLogged = false;
            _stepping = true;
            _player = player;
        }

        /// <summary>
        /// Calls to this method, including the evaluation of their arguments, are compiled only
        /// when DEBUG is defined.
        /// </summary>
        [Conditional("DEBUG")]
        private static void Note(QuickstepRules.StepStop stop, RaycastHit hit,
            Vector3 bottom, Vector3 top, float radius, float feet)
        {
        }

        // Runs after the client has applied its ordinary motion for the frame.
        // The walk velocity is removed and the step's share of the distance is
        // carried through the physics world.
        private static void Advance(Player player, float dt)
        {
            Animator anim = player == null ? null : player.m_animator;
            bool owned = MoveCombat.Owned(player);
            // Death is only checked for an owned body. An unowned one releases control through the
            // ownership check anyway.
            bool dead = owned && player.IsDead();
            bool stagger = anim != null && player.IsStaggering();
            bool verified = anim != null && Verified(player);

            // A missing player, death, loss of ownership, a stagger or leaving the dodge all stop
            // the step in this frame.
            if (player == null ||
                QuickstepRules.ReleaseControl(dead, owned, stagger, _seenDodge, verified))
            {
                // When the dodge animation ends before the step window closes,
                // the rest of the distance is covered here before the step stops.
                if (player != null && QuickstepRules.FinishEarly(_closed,
                        dead, owned, stagger, _seenDodge, verified))
                {
                    // Remaining covers the distance from the current elapsed time up to the end of
                    // the window, so an early exit still travels the full step.
                    float remaining = QuickstepRules.Remaining(_elapsed);
                    if (remaining > 0f) _travelled += Move(player, _dir, remaining);
                }
                Stop(true);
                return;
            }

            // Until the dodge state has been seen once, not being in it does not release control.
            // A dodge that never shows up instead runs on until the hold limit.
            if (verified) _seenDodge = true;

            // Hold runs every frame, including after the window closes, so the controller's own
            // walk cannot move the body while the step is active.
            Hold(player);
            if (verified) ApplySpeed(player);

            if (!QuickstepRules.Finished(_elapsed))
            {
                // The clock advances before Step is called, so Step receives the frame that ends
                // at _elapsed.
                _elapsed += dt;
                float step = QuickstepRules.Step(_elapsed, dt);
                if (step > 0f) _travelled += Move(player, _dir, step);
            }
            if (!QuickstepRules.Finished(_elapsed)) return;
            // The dodge end is delivered exactly once, on the frame the window closes. That is
            // usually the same frame as the last movement.
            if (!_closed)
            {
                _closed = true;
                DeliverMortal(player);
            }
            else
            {
                // After the window has closed the clock runs on only toward the
                // hold limit.
                _elapsed += dt;
            }
            // The step ends once more than 1 second has elapsed since it began, if the dodge state
            // was not left earlier.
            if (!QuickstepRules.HoldLimit(_elapsed)) return;
            LogHoldLimit(player);
            Stop(true);
        }

        // Moves the body in pieces by sweeping the capsule instead of overwriting
        // its position, and returns the distance actually covered.
        private static float Move(Player player, Vector3 dir, float step)
        {
            if (step <= 0f || player.m_body == null) return 0f;
            if (_solidMask == 0)
            {
                // The mask is built lazily, on the first move.
                _solidMask = LayerMask.GetMask("terrain", "Default", "static_solid",
                    "Default_small", "piece", "vehicle");
            }

            // The swept radius is the body radius less Skin, but never below 0.05. For example, a
            // radius of 0.5 sweeps as 0.45.
            float radius = Mathf.Max(0.05f, player.GetRadius() - QuickstepRules.Skin);
            float height = player.GetHeight();
            Vector3 start = player.transform.position;
            Vector3 feet = start;
            // For example, a 0.5 m step runs as 3 pieces of about 0.167 m each.
            int pieces = QuickstepRules.Pieces(step);
            float piece = step / pieces;
            float moved = 0f;
            for (int i = 0; i < pieces; i++)
            {
                float got = MovePiece(ref feet, dir, piece, radius, height);
                moved += got;
                // A piece that came up short ended at an obstacle. Later pieces would start from
                // that blocked spot, so the loop stops.
                if (got < piece) break;
            }
            // The body is moved once, by the total offset. Adding the offset keeps any difference
            // between the body position and the transform position.
            if (moved > 0f) player.m_body.position += feet - start;
            return moved;
        }

        // One piece: no move from inside a collider, a stop short of a wall, a
        // rise over small ledges and a refusal of steep ones, then checks for
        // headroom and for room at the new position.
        private static float MovePiece(ref Vector3 feet, Vector3 dir, float piece,
            float radius, float height)
        {
            // The capsule's lowest point sits Lift above the feet. Ground and ledges below that
            // height do not stop the forward sweep; the down cast handles them instead.
            Vector3 bottom = feet + Vector3.up * (QuickstepRules.Lift + radius);
            // Max keeps the top sphere from falling below the bottom one on a short character.
            Vector3 top = feet + Vector3.up *
                Mathf.Max(QuickstepRules.Lift + radius, height - radius);
            // A sweep that starts inside a collider does not report that collider. The overlap is
            // therefore tested first, and the piece refuses to move.
            if (Physics.CheckCapsule(bottom, top, radius, _solidMask,
                    QueryTriggerInteraction.Ignore))
            {
                Note(QuickstepRules.StepStop.Inside, new RaycastHit(), bottom, top,
                    radius, feet.y);
                return 0f;
            }

            // The sweep reaches Skin beyond the piece, so that a wall just past the piece still
            // leaves the Skin gap. A result of -1 marks no hit.
            float along = Physics.CapsuleCast(bottom, top, radius, dir,
                    out RaycastHit front, piece + QuickstepRules.Skin, _solidMask,
                    QueryTriggerInteraction.Ignore)
                ? front.distance
                : -1f;
            along = QuickstepRules.Along(piece, along);
            if (along <= 0f)
            {
                Note(QuickstepRules.StepStop.Wall, front, bottom, top, radius, feet.y);
                return 0f;
            }

            // ground is the height of the surface ahead relative to the feet: Lift minus the
            // distance the sphere dropped. A drop of 0.1 gives +0.2, and a drop of 0.5 gives -0.2.
            // The cast is Lift + DropSnap = 0.6 long, so ground never falls below -0.3.
            float ground = Physics.SphereCast(bottom + dir * along, radius, Vector3.down,
                    out RaycastHit down,
                    QuickstepRules.Lift + QuickstepRules.DropSnap,
                    _solidMask, QueryTriggerInteraction.Ignore)
                ? QuickstepRules.Lift - down.distance
                : float.NaN;
            if (QuickstepRules.TooSteep(ground, along))
            {
                Note(QuickstepRules.StepStop.Steep, down, bottom, top, radius, feet.y);
                return 0f;
            }
            float follow = QuickstepRules.Follow(ground);

            Vector3 ahead = dir * along;
            // Headroom is only checked when the piece rises. The cast goes up by the rise plus
            // Skin, from the advanced position.
            if (follow > 0f && Physics.CapsuleCast(bottom + ahead, top + ahead, radius,
                    Vector3.up, out RaycastHit above, follow + QuickstepRules.Skin,
                    _solidMask, QueryTriggerInteraction.Ignore))
            {
                Note(QuickstepRules.StepStop.Ceiling, above, bottom, top, radius, feet.y);
                return 0f;
            }

            Vector3 next = feet + ahead + Vector3.up * follow;
            // The final check places the capsule Skin above the new feet, so the ground it stands
            // on does not count as an overlap.
            Vector3 lower = next + Vector3.up * (radius + QuickstepRules.Skin);
            Vector3 upper = next + Vector3.up *
                Mathf.Max(radius + QuickstepRules.Skin, height - radius);
            if (Physics.CheckCapsule(lower, upper, radius, _solidMask,
                    QueryTriggerInteraction.Ignore))
            {
                Note(QuickstepRules.StepStop.NoRoom, new RaycastHit(), lower, upper,
                    radius, feet.y);
                return 0f;
            }
            // feet only changes once every check has passed. A refused piece leaves it where it
            // was.
            feet = next;
            return along;
        }

        // Root motion and horizontal velocity are cleared; the vertical velocity,
        // and with it gravity, is kept.
        private static void Hold(Player player)
        {
            player.m_rootMotion = Vector3.zero;
            Vector3 vel = player.m_currentVel;
            vel.x = 0f;
            vel.z = 0f;
            player.m_currentVel = vel;
            // The body's velocity is cleared as well, because the controller's velocity alone
            // would still let the rigidbody drift horizontally.
            if (player.m_body == null) return;
            Vector3 body = player.m_body.linearVelocity;
            body.x = 0f;
            body.z = 0f;
            player.m_body.linearVelocity = body;
        }

        // Speeds the animator up so the dodge clip plays out inside the step
        // window. The speed from before the step is saved once, on the first
        // frame the dodge state is seen.
        private static void ApplySpeed(Player player)
        {
            Animator anim = player.m_animator;
            // Passing true skips the state check here; the caller has already verified it. Only a
            // paused animator, below FreezeSpeed, is left alone.
            if (anim == null || !QuickstepRules.OwnsAnimatorSpeed(true, anim.speed))
                return;

            if (!_speedSet)
            {
                // During a transition, the incoming state's clip is the one that gets timed.
                AnimatorStateInfo state = anim.IsInTransition(0)
                    ? anim.GetNextAnimatorStateInfo(0)
                    : anim.GetCurrentAnimatorStateInfo(0);
                // If the dodge state has not been entered yet, nothing is saved, and a later frame
                // tries again.
                if (state.tagHash != DodgeTag()) return;
                float prior = anim.speed > 0f ? anim.speed : 1f;
                _savedSpeed = prior;
                // For example, a 0.8 s clip at speed 1 gets speed 3.2 (0.8 / 0.25). A 3 s clip
                // would need 12 and is capped at 8.
                _targetSpeed = QuickstepRules.AnimatorSpeed(state.length, prior);
                _speedSet = true;
            }

            if (!Mathf.Approximately(anim.speed, _targetSpeed))
                anim.speed = _targetSpeed;
        }

        // Returns the animator to the saved speed. While an animation event
        // pause holds it near zero, the speed the pause restores is set instead.
        private static void RestoreSpeed(Player player)
        {
            if (!_speedSet) return;
            // The flag is cleared first, so a second restore does nothing.
            _speedSet = false;
            Animator anim = player == null ? null : player.m_animator;
            if (anim == null) return;
            // If the animator is near zero with no pause timer running, nothing is restored.
            if (anim.speed < QuickstepRules.FreezeSpeed)
            {
                CharacterAnimEvent evt = player.m_animEvent;
                if (evt != null && evt.m_pauseTimer > 0f)
                    evt.m_pauseSpeed = _savedSpeed;
            }
            else anim.speed = _savedSpeed;
        }

        // Runs the dodge end that was held back and clears the replicated dodge
        // invincibility. Only the owner of the body does this.
        private static void DeliverMortal(Player player)
        {
            // The flag is cleared even for a body this client does not own, so the held-back end
            // is not delivered twice.
            _mortalSuppressed = false;
            ZNetView view = player == null ? null : player.m_nview;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // _stepping is cleared around the call so that the KeepFrames prefix lets this dodge
            // end run instead of holding it back again.
            bool wasStepping = _stepping;
            _stepping = false;
            player.OnDodgeMortal();
            _stepping = wasStepping;

            player.m_dodgeInvincibleCached = false;
            ZDO zdo = view.GetZDO();
            // The replicated flag is written only when it is set, which avoids a change when it is
            // already false.
            if (zdo != null && zdo.GetBool(ZDOVars.s_dodgeinv, false))
                zdo.Set(ZDOVars.s_dodgeinv, false);
        }

        private static void Stop(bool endInvincibility)
        {
            Player old = _player;
            // A held-back dodge end is delivered, and so is one still owed when
            // a step is cut short before its window closed.
            bool deliver = QuickstepRules.DeliverMortalEvent(
                _mortalSuppressed, endInvincibility, _stepping, _closed);
            _stepping = false;
            _closed = false;
            _seenDodge = false;
            _player = null;
            // With no player, there is nothing to deliver or restore; only the per-step flags are
            // reset.
            if (old == null)
            {
                _speedSet = false;
                _mortalSuppressed = false;
                _holdLogged = false;
                return;
            }
            if (deliver) DeliverMortal(old);
            else _mortalSuppressed = false;
            // The speed is restored after the dodge end runs, on the same player the step belonged
            // to.
            RestoreSpeed(old);
        }

        // Warns once per step when the hold limit is reached.
        private static void LogHoldLimit(Player player)
        {
            if (_holdLogged) return;
            _holdLogged = true;
            float clip = 0f;
            Animator anim = player == null ? null : player.m_animator;
            if (anim != null)
                clip = (anim.IsInTransition(0)
                    ? anim.GetNextAnimatorStateInfo(0)
                    : anim.GetCurrentAnimatorStateInfo(0)).length;
            // Invariant culture keeps the decimal point fixed regardless of the system locale.
            MwLog.Warn("quickstep hold limit elapsed=" +
                _elapsed.ToString("0.000", CultureInfo.InvariantCulture) + " clip=" +
                clip.ToString("0.000", CultureInfo.InvariantCulture));
        }

        private static class Patches
        {
            // ---- Stamina ------------------------------------------------------
            // The local player's dodge costs less stamina while the option is on.
            [HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
            [HarmonyPostfix]
            private static void Stamina(Player __instance, ref float __result)
            {
                if (!Enabled) return;
                // Only the local player's dodge is cheaper.
                if (__instance != Player.m_localPlayer) return;
                __result = QuickstepRules.Stamina(__result, true);
            }

            // ---- Start on the animator edge -----------------------------------
            // A step begins when the local player's animator receives the dodge
            // trigger.
            [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.SetTrigger))]
            [HarmonyPostfix]
            private static void OnTrigger(ZSyncAnimation __instance, string name)
            {
                if (!QuickstepRules.StartsStep(Enabled, name)) return;
                Player player = __instance.GetComponent<Player>();
                // Triggers on other characters' animators never start a step.
                if (player == null || player != Player.m_localPlayer) return;
                Begin(player);
            }

            // Abandons a step whose player is gone or whose option was switched
            // off.
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateDodge))]
            [HarmonyPostfix]
            private static void AfterDodge(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (!_stepping) return;
                if (_player == null || !Enabled) Stop(false);
            }

            // ---- Mortal event ---------------------------------------------------
            // The dodge end is held back while the step window is open, and is
            // delivered when the window closes or the step stops.
            [HarmonyPatch(typeof(Player), nameof(Player.OnDodgeMortal))]
            [HarmonyPrefix]
            private static bool KeepFrames(Player __instance, bool __runOriginal)
            {
                // If an earlier prefix already skipped the original method, it stays skipped.
                if (!__runOriginal) return false;
                if (!QuickstepRules.SuppressMortal(_stepping, __instance == _player,
                        QuickstepRules.Invincible(_elapsed)))
                {
                    return true;
                }

                // The held-back end is delivered by DeliverMortal, either when the window closes
                // or from Stop.
                _mortalSuppressed = true;
                return false;
            }

            // ---- Suppression --------------------------------------------------
            // Root motion is left out while stepping, unless the player is
            // staggering or has already left the dodge state.
            [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
            [HarmonyPrefix]
            private static bool RootMotion(Character __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (!_stepping) return true;
                if (__instance != _player) return true;
                // A stagger keeps its own root motion, and Advance releases the step on the same
                // condition.
                if (_player.m_animator != null && _player.IsStaggering()) return true;
                if (QuickstepRules.DodgeLeft(_seenDodge, Verified(_player))) return true;
                return false;
            }

            // ---- Carry --------------------------------------------------------
            // After the client's ordinary locomotion has filled velocities, apply
            // the displacements as a capsule sweep instead of forcing the root.
            [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
            [HarmonyPostfix]
            private static void AfterMotion(Character __instance, float dt)
            {
                if (!_stepping || __instance != _player || !Enabled) return;
                if (__instance is not Player player) return;
                Advance(player, dt);
            }

            // ---- Pacing -------------------------------------------------------
            // Keeps the stepping player's animator at the step speed. With two or
            // more players, a remote player's replicated speed is mirrored.
            [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
            [HarmonyPostfix]
            private static void KeepSpeed(CharacterAnimEvent __instance, Character ___m_character)
            {
                // The stepping player's own animator is kept at the step speed. The remote-player
                // scan below is skipped for it.
                if (_stepping && _speedSet && _player != null &&
                    __instance == _player.m_animEvent)
                {
                    Animator anim = _player.m_animator;
                    // Once the dodge state is left or the animator is paused, the speed is no
                    // longer forced.
                    if (anim != null && QuickstepRules.OwnsAnimatorSpeed(
                            Verified(_player), anim.speed) &&
                        !Mathf.Approximately(anim.speed, _targetSpeed))
                        anim.speed = _targetSpeed;
                    return;
                }
                if (!QuickstepRules.ScansObservers(Enabled,
                        Player.GetAllPlayers().Count))
                {
                    return;
                }

                // The local player's speed is never taken from replication.
                if (___m_character is not Player observed ||
                    observed == Player.m_localPlayer)
                {
                    return;
                }
                ApplyObserved(observed);
            }

            // A remote body plays its owner's animator locally, so its rate
            // comes from the owner's replicated animation speed. The replicated
            // value is accepted only while this body is verifiably inside its own
            // Dodge state.
            private static void ApplyObserved(Player player)
            {
                ZNetView view = player.m_nview;
                if (view == null) return;
                Animator anim = player.m_animator;
                if (anim == null) return;

                bool transitioning = anim.IsInTransition(0);
                int tag = DodgeTag();
                bool current = anim.GetCurrentAnimatorStateInfo(0).tagHash == tag;
                bool next = transitioning && anim.GetNextAnimatorStateInfo(0).tagHash == tag;
                // The dodge parameter is not consulted for remote bodies. Only the state tags
                // count.
                bool inDodge = QuickstepRules.VerifiedDodge(transitioning,
                    current, next, false);
                if (!inDodge) return;

                // A missing ZDO reads as 0, which is never applied.
                ZDO zdo = view.GetZDO();
                // A missing key reads as 1. That value is accepted, and it sets the animator back
                // to normal speed.
                float replicated = zdo == null ? 0f
                    : zdo.GetFloat(ZDOVars.s_animationSpeed, 1f);
                if (!QuickstepRules.ApplyObservedSpeed(Enabled, view.IsOwner(),
                        view.HasOwner(), inDodge, anim.speed, replicated))
                {
                    return;
                }

                if (!Mathf.Approximately(anim.speed, replicated))
                    anim.speed = replicated;
            }
        }
    }
}
