using System;

namespace CyriBex.Equipment
{
    // The step's policy, kept free of Unity and game types: 2.5 metres in
    // 0.25 seconds.
    public static class QuickstepRules
    {
        /// <summary>
        /// 2.5 m in 0.25 s is an average of 10 m/s.
        /// </summary>
        public const float Distance = 2.5f;
        public const float Seconds = 0.25f;
        public const float HoldSeconds = 0.75f;
        // The dodge's own stamina cost, less 30%.
        public const float StaminaFactor = 0.7f;
        // The highest animator speed a step sets or accepts.
        public const float MaxAnimatorSpeed = 8f;
        // Clearance kept between the capsule and what it touches.
        public const float Skin = 0.05f;
        // The ledge height a piece may always rise over.
        public const float Lip = 0.15f;
        // Height above the feet at which the sweeps start, and the most a piece
        // rises.
        public const float Lift = 0.3f;
        // Ground lower than this beneath the feet is not followed.
        public const float DropSnap = 0.3f;
        /// <summary>
        /// This is the longest distance one sweep covers before the step is split into pieces.
        /// </summary>
        public const float Piece = 0.2f;
        // Below this the animator counts as paused.
        public const float FreezeSpeed = 0.01f;

        // The stamina a dodge costs while the option is on.
        public static float Stamina(float nativeCost, bool enabled)
        {
            return enabled ? nativeCost * StaminaFactor : nativeCost;
        }

        // The distance to cover in a frame of length `dt` ending at `elapsed`.
        public static float Step(float elapsed, float dt)
        {
            return MoveRules.TravelStep(elapsed, dt, Distance, Seconds);
        }

        // What is still owed of the distance when a step ends early.
        public static float Remaining(float elapsed)
        {
            return elapsed >= Seconds ? 0f
                : Step(Seconds, Seconds - elapsed);
        }

        public static int Pieces(float step)
        {
            // The small subtraction keeps float noise from adding a piece: 0.4 m gives 2 pieces,
            // not 3. The count is capped at 64, so steps longer than 12.8 m use pieces longer than
            // Piece.
            return step <= Piece ? 1
                : Math.Min(Math.Max((int)Math.Ceiling(step / Piece - 1e-4f), 1), 64);
        }

        /// <summary>
        /// These values follow the order of the checks in a piece.
        /// </summary>
        public enum StepStop
        {
            None,
            Inside,
            Wall,
            Steep,
            Ceiling,
            NoRoom,
        }

        // The most a piece may rise: at least `Lip`, up to the piece's advance,
        // never more than `Lift`.
        public static float MaxRise(float along)
        {
            // For example, an advance of 0.1 allows a rise of 0.15, 0.2 allows 0.2, and 0.5 allows
            // 0.3.
            return Math.Min(Lift, Math.Max(Lip, along));
        }

        // The longest advance in `step` the capsule can make before reaching
        // `wall`, or `step` itself when there is none. A negative `wall` marks no
        // contact; otherwise the advance stops `Skin` short of the wall.
        public static float Along(float step, float wall)
        {
            if (step <= 0f) return 0f;
            return wall < 0f
                ? step
                : Math.Max(0f, Math.Min(step, wall - Skin));
        }

        // Ground higher than the piece may rise is refused as wholly as a wall.
        // `NaN` means no ground was found.
        public static bool TooSteep(float ground, float along)
        {
            return !float.IsNaN(ground) && ground > MaxRise(along);
        }

        // How far to rise or sink to follow the ground ahead. No ground, or
        // ground lower than `DropSnap`, leaves the piece flat.
        public static float Follow(float ground)
        {
            // Following is capped by TooSteep above at MaxRise, and below by the length of the
            // down cast.
            return float.IsNaN(ground) || ground < -DropSnap ? 0f : ground;
        }

        /// <summary>
        /// This mirrors the checks in a piece in order. An advance cut short by a wall reports
        /// Wall, even though it moved.
        /// </summary>
        public static StepStop Stopped(bool inside, float piece, float wall,
            float ground, bool ceiling, bool noRoom)
        {
            if (inside) return StepStop.Inside;
            float along = Along(piece, wall);
            if (along <= 0f) return StepStop.Wall;
            if (TooSteep(ground, along)) return StepStop.Steep;
            if (Follow(ground) > 0f && ceiling) return StepStop.Ceiling;
            if (noRoom) return StepStop.NoRoom;
            return along < piece ? StepStop.Wall : StepStop.None;
        }

        // The open step window, during which the dodge end is held back. The
        // end is not included.
        public static bool Invincible(float elapsed)
        {
            // A negative elapsed time counts as outside the window.
            return elapsed >= 0f && elapsed < Seconds;
        }

        // The step window has closed.
        public static bool Finished(float elapsed)
        {
            return elapsed >= Seconds;
        }

        // While transitioning only the next state counts; otherwise the current
        // state or the dodge parameter does.
        public static bool VerifiedDodge(bool transitioning, bool currentIsDodge,
            bool nextIsDodge, bool dodgeParameter)
        {
            // During a transition, a dodge-tagged current state does not count, so a transition
            // out of the dodge reads as having left it.
            return transitioning ? nextIsDodge : currentIsDodge || dodgeParameter;
        }

        public static bool DodgeLeft(bool seenDodge, bool verifiedDodge)
        {
            return seenDodge && !verifiedDodge;
        }

        // Death, loss of ownership or a stagger stop the step at once, as does
        // leaving the dodge state once it was seen.
        public static bool ReleaseControl(bool dead, bool owned, bool staggering,
            bool seenDodge, bool verifiedDodge)
        {
            return dead || !owned || staggering || DodgeLeft(seenDodge, verifiedDodge);
        }

        public static bool FinishEarly(bool closed, bool dead, bool owned,
            bool staggering, bool seenDodge, bool verifiedDodge)
        {
            // Only leaving the dodge state, before the window closed, finishes the distance.
            // Death, loss of ownership and stagger stop the step where it is.
            return !closed && !dead && owned && !staggering &&
                DodgeLeft(seenDodge, verifiedDodge);
        }

        public static bool HoldLimit(float elapsed)
        {
            // This counts from the start of the step, so it comes 0.75 s after the window closes.
            return elapsed > Seconds + HoldSeconds;
        }

        // A paused animator is left alone.
        public static bool OwnsAnimatorSpeed(bool verifiedDodge, float animatorSpeed)
        {
            return verifiedDodge && animatorSpeed >= FreezeSpeed;
        }

        // The dodge end is held back for the stepping player while the window
        // is open.
        public static bool SuppressMortal(bool stepping, bool samePlayer, bool inWindow)
        {
            return stepping && samePlayer && inWindow;
        }

        // A held-back dodge end is always delivered; one not yet reached is
        // delivered when a step is cut short before its window closed.
        public static bool DeliverMortalEvent(bool mortalSuppressed, bool endInvincibility,
            bool stepping, bool closed)
        {
            // For example, a step that stops with endInvincibility at 0.1 s, with no end yet held
            // back, still gets its dodge end.
            return mortalSuppressed || (endInvincibility && stepping && !closed);
        }

        // A step starts on the dodge trigger.
        public static bool StartsStep(bool enabled, string trigger)
        {
            // The comparison is ordinal and case-sensitive.
            return enabled && trigger == "dodge";
        }

        public static bool ScansObservers(bool enabled, int playerCount)
        {
            // With a single player, there are no remote bodies to mirror.
            return enabled && playerCount >= 2;
        }

        // Returns whether the bridge may replace the locally observed speed.
        // It must remain false until the body is replicated, attached to a
        // remote owner and verified inside its own Dodge state.
        public static bool ApplyObservedSpeed(bool enabled, bool ownedByMe,
            bool hasOwner, bool inDodge, float animatorSpeed, float replicatedSpeed)
        {
            if (!enabled || ownedByMe || !hasOwner || !inDodge ||
                animatorSpeed < FreezeSpeed)
            {
                return false;
            }
            // Only speeds between the ordinary 1 and the step's maximum are
            // accepted.
            return replicatedSpeed >= 1f && replicatedSpeed <= MaxAnimatorSpeed;
        }

        // The speed that makes the reported clip finish inside the step window,
        // never below the current speed nor above the maximum.
        public static float AnimatorSpeed(float reportedLength, float currentSpeed)
        {
            // A length too short to time keeps the current speed, or 1 when the
            // current speed is not positive.
            return reportedLength <= Skin || currentSpeed <= 0f
                ? (currentSpeed > 0f ? currentSpeed : 1f)
                : Math.Min(Math.Max(currentSpeed * reportedLength / Seconds, currentSpeed),
                    MaxAnimatorSpeed);
        }
    }
}
