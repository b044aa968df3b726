/*
 * Declares role reads: all roles, roles for an organisation, non-hierarchy variants of both, and
 * roles matching a list of references.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;
public interface IRoleDataService
{
    Task<List<Role>> GetAllRoles();
    Task<List<Role>> GetRoles(Guid organisationId);
    Task<List<Role>> GetAllRolesNonHierarchy();
    Task<List<Role>> GetRolesNonHierarchy(Guid organisationId);
    Task<List<Role>> GetRolesByReferences(List<string> references, string organisationId);
}
