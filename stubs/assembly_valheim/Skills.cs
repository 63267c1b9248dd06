// Stand-in of the game's Skills (a character's skill levels and their definitions), written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103,
        Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var s))
        {
            var def = m_skills.Find(d => d.m_skill == type) ?? new SkillDef { m_skill = type };
            s = m_skillData[type] = new Skill(def);
        }
        return s;
    }

    public List<Skill> GetSkillList()
    {
        var list = new List<Skill>();
        foreach (var s in m_skillData.Values) if (s.m_level > 0f || s.m_accumulator > 0f) list.Add(s);
        return list;
    }

    public float GetSkillFactor(SkillType type) => m_skillData.TryGetValue(type, out var s) ? s.m_level / 100f : 0f;
}
