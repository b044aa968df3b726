/*
 * Declares organisation persistence: lookups by id, reference, user, or name and description
 * within a tenant, creation under a parent, updates, deletion, reparenting and existence checks.
 * Several reads come in synchronous and asynchronous pairs, and some have non-hierarchy variants
 * alongside the default.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;
public interface IOrganisationDataService
{
    Task<List<Organisation>> GetOrganisations();
    Task<Organisation> GetOrganisationByIdAsync(Guid id);
    Task<Organisation> GetOrganisationByIdAsyncNonHierarchy(Guid id);
    Task<Organisation> GetOrganisationByReferenceAsync(string reference);
    /// <summary>
    /// Yields a nullable Guid, so an unmatched reference can come back as null.
    /// </summary>
    Task<Guid?> GetOrganisationIdByReferenceAsync(string systemId);
    Task<Dictionary<string, Organisation>> GetOrganisationsByReferencesAsync(List<string> references);
    Organisation GetOrganisationById(Guid id);
    Task<Organisation> GetOrganisationByUserId(Guid userId);
    Task<Guid> GetOrganisationIdByUserId(Guid userId);
    Task<bool> OrganisationExists(Guid id);
    Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId);
    Task<Organisation> UpdateOrganisationAsync(Guid id, Organisation model, string tenantId);
    /// <summary>
    /// Unlike UpdateOrganisationAsync, this synchronous form takes no tenant id.
    /// </summary>
    Organisation UpdateOrganisation(Guid id, Organisation model);    
    Task DeleteOrganisationById(Guid id, string tenantId);
    Task<bool> ReferenceExists(string reference);
    Task<bool> ReparentOrganisation(Guid id, Guid parentId);
    Task<Organisation> GetOrganisationByNameAndTenant(string name, string tenantId);
    Task<Organisation> GetOrganisationByDescriptionAndTenant(string description, string tenantId);
    Task<List<Organisation>> GetOrganisationsByDescriptionAndTenant(string description, string tenantId);
}
