/*
 * Publishes each player's gear-derived effect values on the player's networked ZDO and reads them
 * back for nearby consumers. Refresh rewrites all ten keys only when inventory, equipment, data
 * revision or either feature toggle changes, with the last revision cached per player. Readers go
 * through Source, which yields nothing for absent or dead players or those without a valid network
 * view, and treat non-positive or infinite values as no effect.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Equipment;

// Source-keyed ZDO values. Missing value means no effect.
static class PlayerGearEffects
{
	/// <summary>
	/// Keyed weakly by player, so a cache entry goes away with its player instead of keeping it
	/// alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Player, Publication> Published = new();
	/// <summary>
	/// Keys are stable hashes of the names, so every client derives the same ZDO key.
	/// </summary>
	internal static readonly int PartyDamage = "cyribex.gear.partyDamage".GetStableHashCode();
	internal static readonly int ShieldBlock = "cyribex.gear.shieldBlock".GetStableHashCode();
	internal static readonly int ShieldBlockRadius = "cyribex.gear.shieldBlockRadius".GetStableHashCode();
	internal static readonly int ShieldHeal = "cyribex.gear.shieldHeal".GetStableHashCode();
	internal static readonly int ShieldHealRadius = "cyribex.gear.shieldHealRadius".GetStableHashCode();
	internal static readonly int SeaDetection = "cyribex.gear.seaDetection".GetStableHashCode();
	internal static readonly int WildRespawn = "cyribex.gear.wildRespawn".GetStableHashCode();
	internal static readonly int BeehiveProduction = "cyribex.gear.beehiveProduction".GetStableHashCode();
	internal static readonly int CropProtection = "cyribex.gear.cropProtection".GetStableHashCode();
	internal static readonly int WeatherProtection = "cyribex.gear.weatherProtection".GetStableHashCode();

	static ZDO Source(Player source)
		=> source == null || source.IsDead() || source.m_nview == null || !source.m_nview.IsValid() ? null : source.m_nview.GetZDO();

	/// <summary>
	/// A non-zero radiusKey makes the source's own published radius replace the argument. Distance
	/// stays squared and is compared against radius squared.
	/// </summary>
	internal static float NearbyValue(Player source, Vector3 origin, int key, float radius, int radiusKey = 0)
	{
		var zdo = Source(source);
		if (zdo == null) return 0f;
		if (radiusKey != 0) radius = zdo.GetFloat(radiusKey);
		return PlayerGearEffectRules.NearbyValue(
			(source.transform.position - origin).sqrMagnitude,
			radius,
			zdo.GetFloat(key));
	}

	// The strongest of several players in range, not the source nearest the caller.
	internal static float LargestNearbyValue(Vector3 origin, int key, float radius)
	{
		// Starting at zero means that no player in range, or only non-positive values, yields 0.
		float largest = 0f;
		foreach (var other in Player.GetAllPlayers())
			largest = System.Math.Max(largest, NearbyValue(other, origin, key, radius));
		return largest;
	}

	// A NaN or infinite stored value reads as no effect.
	internal static float PublishedValue(Player source, int key)
	{
		var zdo = Source(source);
		if (zdo == null) return 0f;
		var value = zdo.GetFloat(key);
		return value > 0f && !float.IsInfinity(value) ? value : 0f;
	}

	private sealed class Publication
	{
		/// <summary>
		/// Null until the first Refresh, so the first call always writes.
		/// </summary>
		internal (int Inventory, int Equipment, int Data, bool Inscriptions, bool Sockets)? Revision;
	}

	// Dropping any one of the five axes is cache poisoning: a bucket whose whole cost
	// is this single pass must never freeze on a state it never computed.
	internal static void Refresh(Player player, ZDO zdo, InscriptionTotals inscriptions)
	{
		// Toggling a feature changes the revision, so its keys are rewritten on the next call even
		// when the gear is unchanged.
		var revision = (
			HotRevision.InventoryOf(player.GetInventory()),
			HotRevision.EquipmentOf(player),
			HotRevision.Data,
			Inscriptions.Enabled,
			Sockets.Enabled);
		var cached = Published.GetOrCreateValue(player);
		if (cached.Revision == revision) return;
		// Disabled branches write 0 explicitly, so readers see no effect instead of a stale value.
		zdo.Set(PartyDamage, Inscriptions.Enabled ? inscriptions.AuraDamagePercent : 0f);
		zdo.Set(SeaDetection, Inscriptions.Enabled
			? Inscriptions.EquippedTotals(player, InscriptionKind.FishingRod).SeaDetectionReduction
			: 0f);
		var cultivator = Inscriptions.Enabled
			? Inscriptions.EquippedTotals(player, InscriptionKind.Cultivator)
			: default;
		zdo.Set(WildRespawn, cultivator.WildRespawnSpeedPercent);
		zdo.Set(BeehiveProduction, cultivator.BeehiveSpeedPercent);
		zdo.Set(CropProtection, cultivator.CropDamageReduction);
		zdo.Set(WeatherProtection, Inscriptions.Enabled
			? Inscriptions.EquippedTotals(player, InscriptionKind.Hammer).WeatherDamageReduction
			: 0f);
		var shield = Sockets.Enabled
			? Sockets.EquippedShieldTotals(player)
			: default;
		zdo.Set(ShieldBlock, shield.AuraBlockPercent);
		zdo.Set(ShieldBlockRadius, shield.AuraRadius);
		zdo.Set(ShieldHeal, shield.AllyHealPerSec);
		zdo.Set(ShieldHealRadius, shield.AllyHealRadius);
		// Recorded only after every key is written.
		cached.Revision = revision;
	}
}
