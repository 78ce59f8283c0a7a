/*
 * Lists twelve staffs in a fixed order, pairing each prefab name with a display name and a magic
 * type. The array is built once, when the class is first used, and is exposed only as a read-only
 * list.
 */
using System.Collections.Generic;

namespace MagicStaffTweaker.Core;

public static class VanillaStaffs
{
    /// <summary>
    /// Seven entries are Eitr and five are MaxHealth. Each prefab string matches a name that
    /// VanillaContent.Load registers. The five MaxHealth staffs are exactly the ones whose attacks
    /// there set a health percentage.
    /// </summary>
    public static readonly IReadOnlyList<StaffDefinition> All = new[]
    {
        new StaffDefinition("StaffFireball", "Staff of Embers", StaffMagicType.Eitr),
        new StaffDefinition("StaffIceShards", "Staff of Frost", StaffMagicType.Eitr),
        new StaffDefinition("StaffClusterbomb", "Staff of Fracturing", StaffMagicType.Eitr),
        new StaffDefinition("StaffGreenRoots", "Staff of the Wild", StaffMagicType.Eitr),
        new StaffDefinition("StaffLightning", "Dundr", StaffMagicType.Eitr),
        new StaffDefinition("StaffOrbofAhri", "Echo Spike", StaffMagicType.Eitr),
        new StaffDefinition("StaffSpiritCaller", "Spirit Caller", StaffMagicType.MaxHealth),
        new StaffDefinition("StaffFrostOrbs", "Northern Vengeance", StaffMagicType.MaxHealth),
        new StaffDefinition("StaffThunderBlood", "Lightning Strike", StaffMagicType.Eitr),
        new StaffDefinition("StaffShield", "Staff of Protection", StaffMagicType.MaxHealth),
        new StaffDefinition("StaffSkeleton", "Dead Raiser", StaffMagicType.MaxHealth),
        new StaffDefinition("StaffRedTroll", "Trollstav", StaffMagicType.MaxHealth)
    };
}
