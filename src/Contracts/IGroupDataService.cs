/*
 * Declares persistence for groups and their memberships: create, update, read and delete, lookups
 * by reference, bulk and paginated reads, and member removal. Batch lookups take a list of
 * references and return string-keyed dictionaries, so many can be resolved in one call.
 * Identifiers arrive as Guid in some methods and as string in others, so callers convert to match
 * each signature.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using synemex.myusers.Models;

namespace Administration.Data.Contracts;
public interface IGroupDataService
{
    Task<Group> UpdateGroup(Guid id, Group group, string tenantId);
    Task<Group> CreateGroup(Group group, string tenantId);
    Task<Group> GetGroupById(Guid id);

    Task<List<Group>> GetGroupsByTenantId(Guid tenantId);
    Task<List<GroupModel>> GetGroupsByTenantIdPaginated(string tenantId, int pageNumber, int pageSize);
    Task<List<UserInGroup>> GetUsersGroups(string userId, string tenantId);
    Task DeleteGroup(Guid id, string tenantId);
    Task<bool> ReferenceExists(string reference);
    /// <summary>
    /// Returns a nullable Guid, so a reference with no match can yield null rather than an id.
    /// </summary>
    Task<Guid?> GetGroupIdByReferenceAsync(string systemId);
    Task<GroupModel> GetGroupByReferenceInHierarchyAsync(string systemId, string topLevelOrgId);
    Task<Dictionary<string, Group>> GetGroupsByReferencesAsync(List<string> references);
    Task<Dictionary<string, Guid>> GetGroupIdsByReferencesAsync(List<string> references);
    Task<List<Group>> GetGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId);
    Task<Group> UpdateGroupNonHierarchy(Guid id, Group group, string tenantId);
    Task<Group> CreateGroupNonHierarchy(Group group, string tenantId);
    Task<List<Guid>> GetGroupIdsForUserId(Guid userId);
    Task<List<Guid>> GetUserIdsByGroupMembership(Guid userId);
    Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived);
    Task<List<UserInGroup>> GetUsersInGroupsByReferencesAsync(List<string> groupReferences, string topLevelOrgId);
    Task<List<UserInGroup>> GetUsersInTenantAsync(string tenantId);
    /// <summary>
    /// These removal and deletion methods return an int rather than an entity, and scope the group
    /// identifier to a top-level organisation id.
    /// </summary>
    Task<int> RemoveAllUsersFromGroup(string groupId1, string topLevelOrgId);
    Task<int> RemoveUserFromGroupByUserId3(string groupId1, string userId3, string topLevelOrgId);
    Task<int> DeleteGroupByIdentifier(string groupId1, string topLevelOrgId);
}
