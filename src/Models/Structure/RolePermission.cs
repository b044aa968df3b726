namespace Administration.Data.Models.Structure;

/// <summary>
/// Flags for the enum that stores permissions associated with a given role.
/// 
/// NOTE: These properties are bitshifted (1, 2, 4, 8) instead of being a simple index to prevent the database entry 
///       from being invalid if the values of the permissions change in the future. To do the same thing with index
///       you would need some sort of database migration to keep values aligned with the new indexes.
///       
///       It is okay to add more values to the end of this enum, but do not rearrange or change exsiting values.
/// </summary>
[Flags]
public enum RolePermission
{
    /// <summary>
    /// Flags combine by bitwise OR, so Student | SelfReports stores 18.
    /// </summary>
    None = 0, // Not a currently used permission, but serves as null
    /// <summary>
    /// Test membership with HasFlag or a mask, not equality, since a role may hold several bits.
    /// </summary>
    Administration = 1,
    Student = 2, // LEGACY (DO NOT USE): It's used by the learn app, but is replaced by EpadViewAsSelf (Below) 
    EpadViewAsSelf = 4, // Permission used by the Epad to allow a user to view content visible by a standard student
    EpadViewAsOther = 8, // Permission used by the Epad to allow a user to view content visible by someone with the student role
    SelfReports = 16, // Permission used by the Epad + Admin apps that allow for a user to view their own reports 
    GroupReports = 32, // Permission used to allows for a user to view reports for their group and their group's descendants
    /// <summary>
    /// All flags together store 127; the next new value must be 128 to keep one bit per permission.
    /// </summary>
    OrganisationReports = 64 // Permission used to allows for a user to view reports for all users that fall under their organisation (and their group)

}
