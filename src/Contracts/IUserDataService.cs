/*
 * Declares user persistence: lookups by id, email, identifier or search fields, single and bulk
 * creation, updates, deletion, verification sending, bulk export and paginated external reads.
 * Batch lookups take a list of identifiers and return string-keyed dictionaries, and some
 * operations have non-hierarchy variants.
 */
using Administration.Data.Models.Structure;
using synemex.myusers.Models;

namespace Administration.Data.Contracts;
public interface IUserDataService
{
    Task<User> GetUserById(Guid id);
    Task<User> GetUserByIdNonHierarchy(Guid id);
    Task<User> GetUserByEmail(string email);
    Task<List<Models.DTO.UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived);
    Task<List<User>> GetUsersByIds(List<Guid> userIds);
    Task<List<User>> CreateUserBulk(List<User> users);
    Task<User> UpdateUser(Guid id, User user, string tenant, Guid orgininalOrganisationId);
    Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerifcation);
    Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerifcation, string roleName);
    Task<User> UpdateUserNonHierarchy(Guid id, User user, string tenantId, Guid originalOrganisationId);
    Task DeleteUser(Guid id, string tenantId);
    /// <summary>
    /// Writes the user into a caller-supplied stream instead of returning it.
    /// </summary>
    Task GetUserByIdToStream(Guid id, Stream stream);
    Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName);
    Task<User> GetUserByIdentifier(string userIdentifier);
    /// <summary>
    /// Returns a nullable Guid, so an unknown identifier can yield null.
    /// </summary>
    Task<Guid?> GetUserIdByIdentifier(string userIdentifier);
    Task<bool> EmailExists(string email);
    Task SendVerification(Guid userId, string authToken, string tenantId, string json = "");
    /// <summary>
    /// Paging is by page number and page size within a top-level organisation id.
    /// </summary>
    Task<List<UserModel>> GetAllUsers(string topLevelOrgId, int pageNumber, int pageSize);
    Task<UserModel> GetUserByIdForExternal(Guid userId, string topLevelOrgId);
    Task<UserModel> GetUserByUserId3ForExternal(string userId3, string topLevelOrgId);
    Task<Dictionary<string, Guid>> GetUserIdsByIdentifiers(List<string> reference);
    Task<Dictionary<string, User>> GetUsersByIdentifiers(List<string> references);
    Task<Dictionary<string, User>> GetUsersOutsideHierarchyByIdentifiers(List<string> references, Guid organisationId);
}
