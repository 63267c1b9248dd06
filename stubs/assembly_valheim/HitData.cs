// Stand-in of the game's HitData damage records (damage amounts by kind, resistances), written from the mod's callers.
public class HitData
{
    /// <summary>
    /// Each pair overwrites its field, so a later pair for the same type wins; the game's version
    /// keeps whichever modifier is better instead of the last one.
    /// </summary>
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public DamageTypes m_damage;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Apply(System.Collections.Generic.List<DamageModPair> mods)
        {
            foreach (var m in mods)
                switch (m.m_type)
                {
                    case DamageType.Blunt: m_blunt = m.m_modifier; break;
                    case DamageType.Slash: m_slash = m.m_modifier; break;
                    case DamageType.Pierce: m_pierce = m.m_modifier; break;
                    case DamageType.Chop: m_chop = m.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = m.m_modifier; break;
                    case DamageType.Fire: m_fire = m.m_modifier; break;
                    case DamageType.Frost: m_frost = m.m_modifier; break;
                    case DamageType.Lightning: m_lightning = m.m_modifier; break;
                    case DamageType.Poison: m_poison = m.m_modifier; break;
                    case DamageType.Spirit: m_spirit = m.m_modifier; break;
                }
        }
    }
}
