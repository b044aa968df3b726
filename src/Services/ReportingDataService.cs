using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services
{
    /// <summary>
    /// Keeps the reporting store's groups in step with the primary database. The members that no
    /// code here calls are not implemented.
    /// </summary>
    public class ReportingDataService : IReportingDataService
    {
        private readonly IConnectionProvider _connectionProvider;

        const string CreateGroupSQL = @"
        INSERT INTO [dbo].[Groups] ([GroupId], [TenantId], [OrganisationId], [Name], [Reference], [Archived])
        VALUES (@groupId, @tenantId, @organisationId, @name, @reference, @archived)
        ";

        const string UpdateGroupSQL = @"
        UPDATE [dbo].[Groups]
        SET [TenantId] = @tenantId, [OrganisationId] = @organisationId, [Name] = @name, [Reference] = @reference, [Archived] = @archived
        WHERE [GroupId] = @groupId
        ";

        const string DeleteGroupSQL = @"
        DELETE FROM [dbo].[Groups]
        WHERE [GroupId] = @groupId
        ";

        public ReportingDataService(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public async Task<Group> CreateGroup(Group group, string tenantId)
        {
            await _connectionProvider.ExecuteNonQueryAsync(CreateGroupSQL, GroupParameters(group.GroupId, group, tenantId));
            return group;
        }

        public async Task<Group> UpdateGroup(Guid id, Group group, string tenantId)
        {
            await _connectionProvider.ExecuteNonQueryAsync(UpdateGroupSQL, GroupParameters(id, group, tenantId));
            return group;
        }

        public Task DeleteGroup(Guid id, string tenantId) =>
            _connectionProvider.ExecuteNonQueryAsync(DeleteGroupSQL, new SqlParameter(Strings.pGroupId, id));

        private static SqlParameter[] GroupParameters(Guid id, Group group, string tenantId) => new[]
        {
            new SqlParameter(Strings.pGroupId, id),
            new SqlParameter(Strings.pTenantId, (object)tenantId ?? DBNull.Value),
            new SqlParameter(Strings.pOrganisationId, group.OrganisationId),
            new SqlParameter("name", (object)group.Name ?? DBNull.Value),
            new SqlParameter(Strings.pReference, (object)group.Reference ?? DBNull.Value),
            new SqlParameter("archived", group.Archived)
        };

        public Task<User> CreateUser(User user, string tenantId) => throw new NotImplementedException();
        public Task DeleteUser(Guid id, string tenantId) => throw new NotImplementedException();
        public Task<User> UpdateUser(Guid id, User user, string tenant) => throw new NotImplementedException();
        public Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation model, string tenantId) => throw new NotImplementedException();
        public Task<Guid> UpdateOrganisationAsync(Guid id, string model, string tenantId) => throw new NotImplementedException();
        public Task DeleteOrganisationById(Guid id, string tenantId) => throw new NotImplementedException();
        public Task ReparentOrganisation(Guid id, Guid parentId) => throw new NotImplementedException();
    }
}
