// Stand-in for the game's Skills: a player's skill levels; RaiseSkill adds to a level.
using System.Collections.Generic;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Crossbows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, Fishing }

    public Player m_player;
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float level) ? level : 0f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        m_levels[skillType] = System.Math.Min(100f, GetSkillLevel(skillType) + factor);
    }
}
