/*
 * Declares tenant lifecycle operations: create, list, read, update, delete, stream-based export
 * and import, and reading or replacing a tenant's localisation list.
 */
using Administration.Data.Models.Structure;
using Synemex.Tenant.Core.Models;

namespace Administration.Data.Contracts;
public interface ITenantDataService
{
    /// <summary>
    /// Description is optional and defaults to null; the new tenant's Guid is returned.
    /// </summary>
    Task<Guid> CreateTenantAsync(string name, string description = null);
    Guid CreateTenant(string name, string description = null);

    Task<List<Tenant>> GetTenants();

    Task<Tenant> GetTenant(Guid tenantId);
    Task<Tenant> GetTenantNonHierarchy(Guid tenantId);

    Task<Tenant> UpdateTenant(Guid tenantId, Tenant tenant);
    Task DeleteTenant(Guid tenantId);
    Task DeleteTenantAndAllData(Guid tenantId);

    Task<Stream> ExportTenant(Guid tenantId);

    Task ImportTenant(Guid tenantId, Stream tenant);

    Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
    Task<List<LocalizationModel>> UpdateTenantLanguages(Guid tenantId, List<LocalizationModel> localizations);
}
