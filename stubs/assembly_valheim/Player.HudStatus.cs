// Stand-in of the game's Player, the part the status chips and the boss power dock read: adrenaline
// gained up to the worn trinket's maximum, equip actions that take time (queued, progressed each
// frame, then worn), and the guardian power with its cooldown (host hook).
using UnityEngine;

public partial class Player
{
    public void AddAdrenaline(float v) => m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, GetMaxAdrenaline());

    /// <summary>Host hook: the power chosen at a boss stone (null for none) and the cooldown left on it.</summary>
    public void SetGuardianPower(StatusEffect se, float cooldown = 0f)
    {
        m_guardianSE = se;
        m_guardianPowerCooldown = cooldown;
    }

    /// <summary>Gear with an equip duration is put on over that time, shown as the action in progress.</summary>
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item.m_shared.m_equipDuration <= 0f) { EquipItem(item); return; }
        m_actionQueue.Add(new MinorActionData { m_item = item, m_duration = item.m_shared.m_equipDuration, m_progressText = "$hud_equipping " + item.m_shared.m_name });
    }

    protected override void Update()
    {
        base.Update();
        if (m_actionQueue.Count == 0) return;
        var a = m_actionQueue[0];
        a.m_time += Time.deltaTime;
        if (a.m_time < a.m_duration) return;
        m_actionQueue.RemoveAt(0);
        EquipItem(a.m_item);
    }
}
