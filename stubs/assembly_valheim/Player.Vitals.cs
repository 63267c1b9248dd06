// Stand-in of the game's Player, part two: the vitals the HUD shows (stamina, eitr, stagger, foods), changed
// as the game changes them, so the host can set the state a HUD job reads.
using UnityEngine;

public partial class Player
{
    public void SetMaxStamina(float stamina, bool flashBar) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public void AddStamina(float v) => m_stamina = Mathf.Min(m_maxStamina, m_stamina + v);
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    public void AddEitr(float v) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);

    public void ClearFood() => m_foods.Clear();

    /// <summary>Stagger damage builds up; reaching the limit staggers the player and empties it.</summary>
    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage >= m_staggerLimit) m_staggerDamage = 0f;
    }
}
