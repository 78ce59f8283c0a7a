/*
 * Holds one staff's prefab name, display name and magic type, which is either Eitr or MaxHealth.
 * All three are fixed when the object is constructed.
 */
namespace MagicStaffTweaker.Core;

public enum StaffMagicType
{
    Eitr,
    MaxHealth
}

public sealed class StaffDefinition
{
    public StaffDefinition(string prefab, string displayName, StaffMagicType magicType)
    {
        Prefab = prefab;
        DisplayName = displayName;
        MagicType = magicType;
    }

    public string Prefab { get; }
    public string DisplayName { get; }
    public StaffMagicType MagicType { get; }
}
