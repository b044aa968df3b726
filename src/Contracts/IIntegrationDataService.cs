/*
 * Declares integration persistence: fetch by tenant and organisation, record a last run, and
 * update group or user integration details.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;
public interface IIntegrationDataService
{
    public Task<Integration> GetIntegrationByTenantAndOrganisationId(Guid tenantId, Guid organisationId);
    public Task UpdateIntegrationLastRun(Guid integrationId);
    public Task UpdateIntegrationGroup(GroupIntegration integration);
    public Task UpdateIntegrationUser(UserIntegration integration);
}
