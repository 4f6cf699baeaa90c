// Stand-in for the game's HitData: one hit's damage, attacker and flags, written to and read from a ZPackage.
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    /// <summary>
    /// Only four modifiers exist in this stub, so Factor never exceeds 1, while the game's enum
    /// also has weaknesses such as Weak and VeryWeak that raise damage.
    /// </summary>
    public enum DamageModifier { Normal, Resistant, VeryResistant, Immune }
    public enum HitType { Undefined, PlayerHit, EnemyHit, Burning, Poisoned }

    [System.Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
            }
        }

        public static float Factor(DamageModifier mod) =>
            mod == DamageModifier.Resistant ? 0.5f : mod == DamageModifier.VeryResistant ? 0.25f : mod == DamageModifier.Immune ? 0f : 1f;
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        /// <summary>Every damage type except chop and pickaxe, which only hurt trees and rocks.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Write(ZPackage pkg)
        {
            foreach (float v in new[] { m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit }) pkg.Write(v);
        }

        public void Read(ZPackage pkg)
        {
            m_damage = pkg.ReadSingle(); m_blunt = pkg.ReadSingle(); m_slash = pkg.ReadSingle(); m_pierce = pkg.ReadSingle();
            m_chop = pkg.ReadSingle(); m_pickaxe = pkg.ReadSingle(); m_fire = pkg.ReadSingle(); m_frost = pkg.ReadSingle();
            m_lightning = pkg.ReadSingle(); m_poison = pkg.ReadSingle(); m_spirit = pkg.ReadSingle();
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_healthReturn, m_eitrAdd, m_skillLevel, m_skillRaiseAmount = 1f;
    public bool m_blockable, m_dodgeable, m_ranged;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public short m_itemLevel, m_toolTier;
    public byte m_itemWorldLevel;
    public Skills.SkillType m_skill;
    public int m_statusEffectHash, m_variant;
    public ZDOID m_attacker;
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : default(ZDOID);
    }

    /// <summary>
    /// Returns the character given to SetAttacker, else scans all loaded characters for the ZDOID,
    /// while the game resolves the ZDOID through its network scene.
    /// </summary>
    public Character GetAttacker()
    {
        if (m_attackerCharacter != null) return m_attackerCharacter;
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c.GetZDOID() == m_attacker) return c;
        return null;
    }

    public bool HaveAttacker() => m_attackerCharacter != null || !m_attacker.IsNone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public HitData Clone() => (HitData)MemberwiseClone();

    /// <summary>Scales each damage type by the receiver's modifier; the strongest reduction is reported.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= DamageModifiers.Factor(modifiers.m_blunt);
        m_damage.m_slash *= DamageModifiers.Factor(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(modifiers.m_pierce);
        m_damage.m_chop *= DamageModifiers.Factor(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(modifiers.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Factor(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(modifiers.m_frost);
        m_damage.m_lightning *= DamageModifiers.Factor(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(modifiers.m_poison);
        m_damage.m_spirit *= DamageModifiers.Factor(modifiers.m_spirit);
        significantModifier = DamageModifier.Normal;
        foreach (DamageModifier mod in new[] { modifiers.m_blunt, modifiers.m_slash, modifiers.m_pierce, modifiers.m_fire, modifiers.m_frost,
            modifiers.m_lightning, modifiers.m_poison, modifiers.m_spirit })
            if (mod > significantModifier) significantModifier = mod;
    }

    public void Serialize(ref ZPackage pkg)
    {
        m_damage.Write(pkg);
        pkg.Write(m_point); pkg.Write(m_dir);
        foreach (float v in new[] { m_pushForce, m_backstabBonus, m_staggerMultiplier, m_healthReturn, m_eitrAdd, m_skillLevel, m_skillRaiseAmount }) pkg.Write(v);
        pkg.Write(m_blockable); pkg.Write(m_dodgeable); pkg.Write(m_ranged);
        pkg.Write((int)m_hitType); pkg.Write(m_itemLevel); pkg.Write(m_toolTier); pkg.Write(m_itemWorldLevel);
        pkg.Write((int)m_skill); pkg.Write(m_statusEffectHash); pkg.Write(m_variant); pkg.Write(m_attacker);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.Read(pkg);
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3();
        m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle();
        m_healthReturn = pkg.ReadSingle(); m_eitrAdd = pkg.ReadSingle(); m_skillLevel = pkg.ReadSingle(); m_skillRaiseAmount = pkg.ReadSingle();
        m_blockable = pkg.ReadBool(); m_dodgeable = pkg.ReadBool(); m_ranged = pkg.ReadBool();
        m_hitType = (HitType)pkg.ReadInt(); m_itemLevel = pkg.ReadShort(); m_toolTier = pkg.ReadShort(); m_itemWorldLevel = pkg.ReadByte();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_statusEffectHash = pkg.ReadInt(); m_variant = pkg.ReadInt(); m_attacker = pkg.ReadZDOID();
    }
}
