// Stand-in of the game's status effects: StatusEffect (a timed effect with icon and tooltip), SE_Stats (one changing stats) and SEMan (the set a character carries), written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ResetTime() => m_time = 0f;
    public void Setup(Character character) => m_character = character;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_speedModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        effects.Clear();
        foreach (var se in m_statusEffects) if (se.m_icon != null) effects.Add(se);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    /// <summary>An effect already present has its time reset when asked; otherwise a copy is added.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null) { if (resetTime) have.ResetTime(); return have; }
        var se = Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    /// <summary>
    /// quiet is ignored, and the effect is only taken off the list. The game also stops the effect,
    /// ending its visual and sound effects.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        var se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(float dt)
    {
        foreach (var se in new List<StatusEffect>(m_statusEffects))
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float b = speed;
        foreach (var se in m_statusEffects) se.ModifySpeed(b, ref speed, m_character, dir);
    }
}
