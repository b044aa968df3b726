using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Services
{
    /// <summary>
    /// Keeps the myprogress store's groups in step with the primary database. The members that no
    /// code here calls are not implemented.
    /// </summary>
    public class MyprogressUserDataService : IMyprogressUserDataService
    {
        private readonly IConnectionProvider _connectionProvider;

        const string CreateGroupSQL = @"
        INSERT INTO [dbo].[Groups] ([GroupId], [OrganisationId], [TenantId], [Name])
        VALUES (@groupId, @organisationId, @tenantId, @name)
        ";

        const string UpdateGroupSQL = @"
        UPDATE [dbo].[Groups]
        SET [OrganisationId] = @organisationId, [TenantId] = @tenantId, [Name] = @name
        WHERE [GroupId] = @groupId
        ";

        const string DeleteGroupSQL = @"
        DELETE FROM [dbo].[Groups]
        WHERE [GroupId] = @groupId
        ";

        public MyprogressUserDataService(IConnectionProvider connectionProvider)
        {
            _connectionProvider = connectionProvider;
        }

        public Task CreateGroup(Guid groupId, Guid organisationId, Group group, string tenantId) =>
            _connectionProvider.ExecuteNonQueryAsync(CreateGroupSQL, GroupParameters(groupId, organisationId, group, tenantId));

        public Task UpdateGroup(Guid groupId, Guid organisationId, Group group, string tenantId) =>
            _connectionProvider.ExecuteNonQueryAsync(UpdateGroupSQL, GroupParameters(groupId, organisationId, group, tenantId));

        public Task DeleteOrganisationGroup(Guid id, string tenantId) =>
            _connectionProvider.ExecuteNonQueryAsync(DeleteGroupSQL, new SqlParameter(Strings.pGroupId, id));

        private static SqlParameter[] GroupParameters(Guid groupId, Guid organisationId, Group group, string tenantId) => new[]
        {
            new SqlParameter(Strings.pGroupId, groupId),
            new SqlParameter(Strings.pOrganisationId, organisationId),
            new SqlParameter(Strings.pTenantId, (object)tenantId ?? DBNull.Value),
            new SqlParameter("name", (object)group.Name ?? DBNull.Value)
        };

        public Task CreateOrganisation(Guid guid, Guid parentId, Organisation model, string tenantId) => throw new NotImplementedException();
        public Task UpdateOrganisation(Guid guid, Organisation model, string tenantId) => throw new NotImplementedException();
        public Task CreateUser(User user, Guid userId, Guid organisationId, string userName, string email, string password, string roleName) => throw new NotImplementedException();
        public Task DeleteUser(Guid id, string tenantId) => throw new NotImplementedException();
        public Task UpdateUser(User user, Guid id, Guid organisationId, string tenantId, Guid originalOrganisationId) => throw new NotImplementedException();
        public Task<bool> IsNominatedAssessor(Guid userId, string tenantId) => throw new NotImplementedException();
        public Task<bool> IsAssessor(Guid userId, string tenantId) => throw new NotImplementedException();
    }
}
