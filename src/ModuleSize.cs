namespace Mivovo;

/// <summary>The size a home module is shown at.</summary>
public enum ModuleSize
{
    /// <summary>
    /// Size fields store these members by name, so renaming a member stops saved names from
    /// matching it.
    /// </summary>
    Small = 0,
    Medium = 1,
    Large = 2,
    Wide = 3,
    Tall = 4,
    Square = 5,
    Icon = 6,
}
