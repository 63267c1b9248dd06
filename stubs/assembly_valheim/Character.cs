// Stand-in of the game's Character (any living creature: health, status effects, skills), written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    protected float m_currentHealth = -1f;
    protected SEMan m_seman;
    protected Skills m_skills;
    protected ZNetView m_nview;
    public HitData.DamageModifiers m_damageModifiers;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        if (m_currentHealth < 0f) m_currentHealth = GetMaxHealth();
        m_seman = new SEMan(this);
        m_skills = GetComponent<Skills>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // The game ticks every character's status effects each frame: their times run down, and one whose time is over ends.
    protected virtual void Update() => GetSEMan().Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual bool IsDead() => GetHealth() <= 0f;
    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());

    /// <summary>A hit takes its total damage off the health; the one that empties it kills.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_currentHealth = Mathf.Max(0f, GetHealth() - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath() { }
    public virtual float GetMaxHealth() => m_health;
    public float GetHealthPercentage() => GetMaxHealth() <= 0f ? 0f : GetHealth() / GetMaxHealth();
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));
    public Skills GetSkills() => m_skills;
    public virtual float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null) => m_damageModifiers;
}

/// <summary>A body part hit zone; only named by GetDamageModifiers.</summary>
public class WeakSpot : MonoBehaviour { }
