using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Equipment
{
    // Crops here are plants that grow into a Pickable.

    /// <summary>The pure rules behind the crop effects; the tests hold every claim about them that can
    /// be checked without an engine object.</summary>
    static class CropEffectRules
    {
        internal const float RipeMarkerRadius = 20f;

        public static float GrowTime(float native, float minimum, float maximum, bool even, float growth)
        {
            // Even growth uses the midpoint: a min of 3000 and a max of 5000 at growth 0.25 give
            // 4000 / 1.25 = 3200.
            return (even ? (minimum + maximum) * 0.5f : native) / Rate(growth);
        }

        /// <summary>The extra growth from rain and moon: (rain * moon) - 1, each read through Rate's
        /// positive-only contract.</summary>
        public static float WeatherGrowthBonus(float rain, float moon)
        {
            // Example: rain 0.2 and moon 0.1 give 1.2 × 1.1 − 1 = 0.32. A negative input counts as
            // 0.
            return Rate(rain) * Rate(moon) - 1f;
        }

        /// <summary>Settles one elapsed span at the bonus it was lived under. Zero without a record,
        /// when the bonus changed since, or for a span that is empty or longer than 30 seconds.</summary>
        public static double WeatherGrowthSeconds(long previous, long now, float previousBonus, float bonus)
        {
            // The timestamps are in 100 ns ticks, 1e7 per second: 5e7 ticks at a bonus of 0.32
            // earn 1.6 seconds.
            double elapsed = (now - previous) / 1e7;
            return previous <= 0 || previousBonus != bonus || elapsed <= 0 || elapsed > 30.0
                ? 0.0
                : elapsed * bonus;
        }

        /// <summary>The stamped spacing when there is one, else the native one.</summary>
        public static float Spacing(float native, float stamped)
        {
            return stamped > 0f ? stamped : native;
        }

        /// <summary>A marker shows for a ripe crop within RipeMarkerRadius.</summary>
        public static bool RipeMarkerVisible(bool ripe, float distanceSquared)
        {
            return ripe && WithinRange(distanceSquared, RipeMarkerRadius);
        }

        public static bool WithinRange(float distanceSquared, float radius)
        {
            return distanceSquared <= radius * radius;
        }

        public static float RespawnTime(float minutes, float bonus)
        {
            // The bonus is capped at 0.75, so 60 minutes becomes at least 60 / 1.75 ≈ 34.3.
            return minutes / Rate(Math.Min(0.75f, bonus));
        }

        public static float HoneySeconds(float elapsed, float bonus, bool nearCrop)
        {
            // Only the first 10 seconds are boosted, by at most half: 20 seconds at bonus 1 give
            // 20 + 10 × 0.5 = 25.
            return nearCrop ? elapsed + Math.Min(elapsed, 10f) * Math.Min(0.5f, bonus) : elapsed;
        }

        public static float CreatureDamageFactor(float reduction)
        {
            // The reduction is clamped to the range 0 to 0.6, so the factor stays between 1 and
            // 0.4.
            return 1f - Math.Min(0.6f, Math.Max(0f, reduction));
        }

        static float Rate(float bonus)
        {
            // The rate is never below 1, so dividing by it is always defined and never speeds
            // anything up past native.
            return 1f + Math.Max(0f, bonus);
        }
    }

    static class CropEffectTargets
    {
        public static bool IsCrop(Plant plant)
        {
            if (plant.m_grownPrefabs == null) return false;
            foreach (GameObject grown in plant.m_grownPrefabs)
                if (IsPickablePrefab(grown)) return true;
            return false;
        }

        public static bool IsRipeCrop(Pickable pickable)
        {
            ZNetScene scene = ZNetScene.instance;
            // The prefab is read from the ZDO hash, so an instance's name does not matter.
            return scene != null && pickable != null && pickable.m_nview != null
                && pickable.m_nview.IsValid() && pickable.CanBePicked()
                && Prefabs.GetValue(scene, value => new CropPrefabs(value))
                    .Ripe.Contains(pickable.m_nview.GetZDO().GetPrefab());
        }

        /// <summary>
        /// One ripe set per scene instance, built on first use and released along with the scene.
        /// </summary>
        static readonly ConditionalWeakTable<ZNetScene, CropPrefabs> Prefabs =
            new ConditionalWeakTable<ZNetScene, CropPrefabs>();

        sealed class CropPrefabs
        {
            public readonly HashSet<int> Ripe = new HashSet<int>();

            public CropPrefabs(ZNetScene scene)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                    if (prefab != null && prefab.TryGetComponent(out Plant plant) && plant.m_grownPrefabs != null)
                        foreach (GameObject grown in plant.m_grownPrefabs)
                            if (IsPickablePrefab(grown)) Ripe.Add(grown.name.GetStableHashCode());
            }
        }

        /// <summary>All ripe crops within the marker radius, from one collider sweep.</summary>
        public static void FindRipeCrops(Vector3 origin, HashSet<Pickable> found)
        {
            found.Clear();
            // Every layer is swept, trigger colliders included.
            foreach (Collider collider in Physics.OverlapSphere(origin, CropEffectRules.RipeMarkerRadius, ~0, QueryTriggerInteraction.Collide))
            {
                Pickable pickable = collider.GetComponentInParent<Pickable>();
                // A pickable with several colliders is only checked once.
                if (pickable == null || found.Contains(pickable)) continue;
                // Distance is taken from the pickable's root, so a collider inside the sphere
                // whose root lies outside is skipped.
                if (!CropEffectRules.RipeMarkerVisible(IsRipeCrop(pickable),
                        (pickable.transform.position - origin).sqrMagnitude)) continue;
                found.Add(pickable);
            }
        }

        /// <summary>Whether a crop plant or a ripe crop lies within radius.</summary>
        public static bool HasCropNear(Vector3 origin, float radius)
        {
            foreach (Collider collider in Physics.OverlapSphere(origin, radius, ~0, QueryTriggerInteraction.Collide))
            {
                Plant plant = collider.GetComponentInParent<Plant>();
                if (plant != null && plant.m_nview != null && plant.m_nview.IsValid()
                    && IsCrop(plant) && CropEffectRules.WithinRange((plant.transform.position - origin).sqrMagnitude, radius)) return true;
                Pickable ripeOther = collider.GetComponentInParent<Pickable>();
                // IsRipeCrop returns false for null, so a collider with no Pickable falls through.
                if (IsRipeCrop(ripeOther)
                    && CropEffectRules.WithinRange((ripeOther.transform.position - origin).sqrMagnitude, radius)) return true;
            }
            return false;
        }

        static bool IsPickablePrefab(GameObject grown)
        {
            return grown != null && grown.GetComponent<Pickable>() != null;
        }
    }
}
