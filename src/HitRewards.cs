/*
 * Tags a local player's outgoing HitData with a token and keeps a matching Pending record of the
 * weapon's gem totals and kill heal. Write and Read carry the token as a marker-plus-long trailer
 * on the serialized hit. The victim's owner records the verified sender in Verify and, once damage
 * lands, Accepted either rewards locally or sends the token back over the Receipt RPC, where
 * Reward consumes the record and applies stamina, healing and kill heal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment;

// Server-approved on-hit rewards return to the attacker who was actually accepted as the hit source.
internal static class HitRewards
{
    private const string Receipt = "CyriBex.Equipment.HitReceipt.1";
    private const int Marker = 0x4D574802;
    private const int TrailerSize = sizeof(int) + sizeof(long);
    /// <summary>
    /// The low two bits of each token hold the weapon hand. For example, sequence 5 with hand 1
    /// gives (5 &lt;&lt; 2) | 1 = 21, and Accepted recovers 21 &amp; 3 = 1.
    /// </summary>
    private const int ReceiptHandBits = 2;
    private const int MaxPending = 256;
    private const float ReceiptSeconds = 8f;
    private static long sequence;
    private static ZRoutedRpc? registered;
    private static readonly ConditionalWeakTable<HitData, Tag> Tags = new();
    private static readonly Dictionary<long, Pending> Awaiting = [];
    private static readonly Queue<long> Order = new();

    internal sealed class Tag { internal long Id, Sender; }
    private sealed class Pending
    {
        internal Player Player = null!; internal ZDOID Victim; internal long Owner;
        internal float Until; internal GemStatTotals Gems; internal float Kill;
    }

    internal static void Register()
    {
        ZRoutedRpc? r = ZRoutedRpc.instance;
        // A repeat call for the same RPC instance does nothing; a new instance first drops all
        // state from the old one.
        if (r == null || ReferenceEquals(registered, r)) return;
        Clear(); registered = r;
        r.Register<long, ZDOID, float, bool>(Receipt, Reward);
    }

    internal static void Clear()
    {
        registered?.m_functions.Remove(Receipt.GetStableHashCode());
        registered = null; Awaiting.Clear(); Order.Clear();
    }

    internal static void Guard() => RoutedRpcGuard.Register(Receipt, "RPC_Damage");

    internal static void Prepare(Character victim, HitData hit)
    {
        if (hit is not { } || registered == null || hit.GetAttacker() is not Player attacker ||
            !ReferenceEquals(attacker, Player.m_localPlayer) || !OwnedVictim(attacker) ||
            attacker.IsDead() || victim.m_nview == null || !victim.m_nview.IsValid()) return;
        long owner = victim.m_nview.GetZDO().GetOwner();
        // A hit on a victim owned by another peer goes ahead only while the server's equipment
        // module reports Agreed.
        if (owner == 0L || owner != registered.m_id &&
            ModuleSetParity.ServerModule("equipment") != ModulePresence.Agreed) return;
        ItemDrop.ItemData? weapon = DualWield.HitWeapon(attacker, hit);
        GemStatTotals gems = Sockets.Enabled && weapon != null &&
            (weapon.m_equipped || DualWield.TryCarried(out _, out _)) ? Sockets.Totals(weapon) : default;
        float kill = Inscriptions.Enabled
            ? Inscriptions.EquippedTotals(attacker).KillHealMaxHpPercent : 0f;
        ReplicatedWeaponSockets.Hand hand = gems.PoisonPerSec > 0f ? ReplicatedWeaponSockets.Of(attacker, weapon) : default;
        // Poison counts only when the victim's owner is local or the weapon maps to a replicated
        // hand, since a remote owner reads poison through ReplicatedWeaponSockets. With nothing to
        // grant, no token is made.
        if (!(gems.PoisonPerSec > 0f && (owner == registered.m_id || hand != 0)) &&
            gems.HealOnHitPercent <= 0f && gems.LifestealPercent <= 0f &&
            gems.StaminaOnHit <= 0f && kill <= 0f) return;
        float now = Time.time;
        // Entries are evicted from the front while the queue is full or its oldest token has
        // expired or been consumed, so at most MaxPending records are awaited.
        while (Order.Count > 0 && (Order.Count >= MaxPending ||
            !Awaiting.TryGetValue(Order.Peek(), out Pending? stale) || stale.Until < now))
            Awaiting.Remove(Order.Dequeue());
        long token = (++sequence << ReceiptHandBits) | (int)hand;
        // ConditionalWeakTable.Add throws on an existing key, so any older tag is removed first.
        Tags.Remove(hit);
        Tags.Add(hit, new() { Id = token });
        Awaiting.Add(token, new()
        {
            Player = attacker, Victim = victim.GetZDOID(), Owner = owner,
            Until = now + ReceiptSeconds, Gems = gems, Kill = kill
        });
        Order.Enqueue(token);
    }

    internal static void End(HitData? hit) { if (hit != null) Tags.Remove(hit); }

    internal static void Write(HitData hit, ZPackage pkg)
    {
        if (!Tags.TryGetValue(hit, out Tag? tag)) return;
        pkg.Write(Marker); pkg.Write(tag.Id);
    }

    internal static void Read(HitData hit, ZPackage pkg)
    {
        int start = pkg.GetPos();
        // The trailer is read only when exactly TrailerSize bytes remain, an int and a long; a
        // wrong marker rewinds the position.
        if (pkg.Size() - start != TrailerSize) return;
        if (pkg.ReadInt() != Marker) { pkg.SetPos(start); return; }
        long id = pkg.ReadLong();
        if (id > 0L) Tags.Add(hit, new() { Id = id });
    }

    internal static bool OwnedVictim(Character victim) =>
        victim.m_nview != null && victim.m_nview.IsValid() && victim.m_nview.IsOwner();

    internal static void Verify(Character victim, long sender, HitData? hit)
    {
        // Sender is set only when this peer owns the victim and the sending peer owns the hitting
        // player's ZDO, so a peer cannot claim a hit for someone else.
        if (hit == null || !Tags.TryGetValue(hit, out Tag? tag) || !OwnedVictim(victim)) return;
        if (sender == 0L) return;
        if (hit.GetAttacker() is Player attacker && attacker.m_nview != null &&
            attacker.m_nview.IsValid() && attacker.m_nview.GetZDO().GetOwner() == sender)
            tag.Sender = sender;
    }

    internal static float ConfirmedDamage(float before, float after)
    {
        // NaN and infinite inputs give 0, and the loss is clamped at zero health. For example,
        // before 50 and after -10 gives 50, while before 50 and after 30 gives 20.
        if (!(before > 0f) || !(before < float.PositiveInfinity) || !(after < before) ||
            !(after > float.NegativeInfinity)) return 0f;
        return before - Math.Max(after, 0f);
    }

    internal static void Accepted(Character victim, HitData? hit, float damage, bool lethal)
    {
        if (hit is not { } || damage <= 0f || !Tags.TryGetValue(hit, out Tag? tag) || tag.Sender == 0L) return;
        // Removing the tag means each hit is settled only once.
        Tags.Remove(hit);
        ZDOID id = victim.GetZDOID();
        if (registered == null) return;
        if (tag.Sender == registered.m_id)
        {
            if (Sockets.Enabled && !lethal && Awaiting.TryGetValue(tag.Id, out Pending? local) &&
                local.Owner == registered.m_id && local.Victim == id &&
                ReferenceEquals(local.Player, hit.GetAttacker()) && Time.time <= local.Until)
                Sockets.PoisonFromWeapon(victim, local.Gems.PoisonPerSec, local.Gems.PoisonSeconds);
            Reward(registered.m_id, tag.Id, id, damage, lethal);
            return;
        }
        if (Sockets.Enabled && !lethal)
        {
            // A remote sender's poison comes from its replicated sockets, for the hand stored in
            // the token's low bits.
            GemStatTotals g = ReplicatedWeaponSockets.Read(
                hit, tag.Sender, (ReplicatedWeaponSockets.Hand)(tag.Id & 3L));
            Sockets.PoisonFromWeapon(victim, g.PoisonPerSec, g.PoisonSeconds);
        }
        registered.InvokeRoutedRPC(tag.Sender, Receipt, tag.Id, id, damage, lethal);
    }

    private static void Reward(long sender, long token, ZDOID victim, float damage, bool lethal)
    {
        if (!Awaiting.TryGetValue(token, out Pending? p) || sender != p.Owner || victim != p.Victim ||
            damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage)) return;
        // The record is consumed before the player checks, so a failing check still spends the
        // token.
        Awaiting.Remove(token);
        Player player = p.Player;
        if (Time.time > p.Until || player == null || !ReferenceEquals(player, Player.m_localPlayer) ||
            !OwnedVictim(player) || player.IsDead()) return;
        GemStatTotals g = p.Gems;
        if (Sockets.Enabled)
        {
            if (g.StaminaOnHit > 0f) player.AddStamina(g.StaminaOnHit);
            // Percent fields act as fractions here: max health 200 at 0.02, plus damage 40 at 0.1
            // lifesteal, heals 4 + 4 = 8.
            float heal = player.GetMaxHealth() * g.HealOnHitPercent + damage * g.LifestealPercent;
            if (heal > 0f) player.Heal(heal);
        }
        if (lethal && Inscriptions.Enabled) Inscriptions.GrantKillHeal(player, p.Kill);
    }
}
