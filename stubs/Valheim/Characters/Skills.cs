// Stands in for the game's Skills: a level from 0 to 100 per skill type (any value of SkillType, so
// added skills count too); raising a skill adds to its level, less the higher it is.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        Crossbows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Run,
        Swim
    }

    private Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    private void Awake()
    {
        m_levels = new Dictionary<SkillType, float>();
    }

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        float level = GetSkillLevel(skill);
        m_levels[skill] = Mathf.Min(100f, level + factor / (1f + level * 0.1f));
    }

    // Stand-in API: sets a level outright (tests and the host).
    public void SetSkillLevel(SkillType skill, float level)
    {
        m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
    }
}
