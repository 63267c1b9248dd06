namespace VeldeVel
{
    // The choices of the settings that take a named value; each lists its values in the order its
    // setting's description does.
    internal enum NumberFont { Skranji, NewRocker, PirataOne, UncialAntiqua, Metamorphous }

    internal enum NumberStyle { Off, Current, CurrentAndMax, Percent }

    internal enum SlotEdge { Bronze, Corners, Shadow, Carved }

    internal enum HealthDisplay { Bar, Vial, Ring }

    internal enum FrameStyle { Bronze, Iron, Gold, Bone, Plain }

    // The caps at a ring's ends, one for each frame style but Plain.
    internal enum CapShape { None, Diamond, Boss, Axe, Rune }

    // Which mod owns the extra inventory rows when Equipment and Quick Slots is installed.
    internal enum EaqsOwner { Miberia, EquipmentAndQuickSlots }
}
