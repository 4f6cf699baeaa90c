namespace CyriBex.Equipment
{
    using System;

    /// <summary>Testable pure summoning protocol for wand charging and cost.</summary>
    public sealed class WandCastRules
    {
        public readonly float Cost;
        public readonly float Speed;
        bool started, paid, ended, fired, channelEnded;
        Action<float> payment;

        public WandCastRules(float cost, float speed)
        {
            this.Cost = cost;
            this.Speed = speed;
        }
        /// <summary>The rate whose activation intervals take 70% as long.</summary>
        public float TargetSpeed { get { return this.Speed / WandRules.CastTimeRatio; } }
        /// <summary>Installs one charge rate before native activation pays.</summary>
        public bool Succeeded(Action<float> pay, Action<float> setSpeed)
        {
            // Only the first start counts. A repeat call, or one after Stop or Failed, returns
            // false and leaves the speed as it is.
            if (this.ended || this.started) return false;
            this.started = true;
            this.payment = pay;
            // With CastTimeRatio 0.7, a native speed of 1.0 becomes about 1.43, so each interval
            // takes 70% as long.
            setSpeed(this.TargetSpeed);
            return true;
        }
        /// <summary>Charges once only after live native release.</summary>
        public void Release(Action nativeRelease)
        {
            // Does nothing until TryBurst has let one burst through. After that the native release
            // runs on every call, but the cost is paid only on the first.
            if (!this.started || this.ended || !this.fired) return;
            nativeRelease();
            if (this.paid) return;
            this.paid = true;
            this.payment(this.Cost);
        }
        /// <summary>Allows one burst per live activation.</summary>
        public bool TryBurst()
        {
            if (!this.started || this.ended || this.fired) return false;
            this.fired = true;
            return true;
        }
        /// <summary>Preserves every non-wand burst and one decision for a wand.</summary>
        public static bool AllowBurst(bool wand, WandCastRules state) { return !wand || state != null && state.TryBurst(); }
        /// <summary>Rejects a burst without allowing later native activations to fire.</summary>
        public void Failed() { this.ended = true; }
        /// <summary>Ends only a live rapidfire activation once.</summary>
        public void EndChannel(bool rapidfire, Action abort)
        {
            if (!this.started || !rapidfire || this.channelEnded) return;
            this.channelEnded = true;
            abort();
        }
        /// <summary>Restores the native speed once; stops before a start restore none.</summary>
        public void Stop(Action<float> restore)
        {
            if (this.ended) return;
            this.ended = true;
            // A stop before any start installed no rate, so there is nothing to restore.
            if (this.started) restore(this.Speed);
        }
    }
}
