/*
 * Reads and writes groups and their memberships in SQL Server. Most reads are queries ending in
 * FOR JSON, whose text the connection providers turn into models. Creates and updates send the
 * group, serialized as JSON, to stored procedures. After the main write, create, update and delete
 * pass the change on to the myprogress user service and the reporting service, and several of
 * those calls swallow their errors so the main write stands. Queries use _connectionProvider,
 * except that ReferenceExists, GetGroupByTypeAndOrganisation and the NonHierarchy methods use
 * NoHierachyRLSConnectionProvider. Many queries limit groups to a tenant by joining Organisations
 * with an IsDescendantOf test on OrganisationHierarchy.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using synemex.myusers.Models;
using System.Text;
using System.Security.Claims;
using System.Text.Json;
using DTO = Administration.Data.Models.DTO;

namespace Administration.Data.Services
{
    /// <summary>
    /// Keeps no state besides the injected providers, services and serializer options, so each call
    /// stands on its own.
    /// </summary>
    public class GroupDataService : IGroupDataService
    {
        /// <summary>
        /// Runs most queries and stored procedures here, including every tenant-scoped membership
        /// query and every removal.
        /// </summary>
        private readonly IConnectionProvider _connectionProvider;
        /// <summary>
        /// Used only by ReferenceExists, GetGroupByTypeAndOrganisation, UpdateGroupNonHierarchy,
        /// CreateGroupNonHierarchy and GetGroupByIdNonHierarchy.
        /// </summary>
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
        /// <summary>
        /// Applied when a Group is serialized into the JSON parameter of the create and update
        /// stored procedures.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;

        // stored procedures
        const string GroupCreateSP = "sp_GroupCreate";
        const string GroupUpdateSP = "sp_GroupUpdate";
        const string GroupDeleteSP = "sp_GroupDelete";

        /// <summary>
        /// Receives group creates and updates, and organisation-group deletes, after the main
        /// database write.
        /// </summary>
        private readonly IMyprogressUserDataService _myprogressUserDataService;

        /// <summary>
        /// Receives group creates, updates and deletes for the reporting tables.
        /// </summary>
        private readonly IReportingDataService _repoReportingDataService;


        /// <summary>
        /// {0} is a format slot filled with a comma-separated list of parameter names, used twice
        /// so that each reference can match either SystemId or Reference. A group joins to every
        /// tenant organisation it descends from, including its own, so one membership can yield
        /// several rows. DISTINCT collapses them into one. ExternalGroupId takes SystemId and falls
        /// back to Reference. Email is returned twice, as PrimaryEmail and as SynemexUserName.
        /// </summary>
        const string GetUsersInGroupsByReferencesQuery = @"
        SELECT DISTINCT
	        up.FirstName
	        ,up.LastName
	        ,u.Email as PrimaryEmail
	        ,u.UserId as SynemexUserId
	        ,u.Email as SynemexUserName
	        ,u.ExternalIdentifier as ExternalUserId
	        ,gp.Name as [Group]
	        ,COALESCE(g.systemId, g.reference) as ExternalGroupId
	        ,gu.RoleId as [Role]
	        ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        WHERE g.SystemId IN({0}) OR g.Reference IN ({0})
        FOR JSON PATH
        ";

        /// <summary>
        /// Same columns and tenant joins as the by-reference query, but with no group filter. It
        /// returns every membership in groups under the tenant's organisations.
        /// </summary>
        const string GetUsersInTenantQuery = @"
        SELECT DISTINCT
	        up.FirstName
	        ,up.LastName
	        ,u.Email as PrimaryEmail
	        ,u.UserId as SynemexUserId
	        ,u.Email as SynemexUserName
	        ,u.ExternalIdentifier as ExternalUserId
	        ,gp.Name as [Group]
	        ,COALESCE(g.systemId, g.reference) as ExternalGroupId
	        ,gu.RoleId as [Role]
	        ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        FOR JSON PATH
        ";

        /// <summary>
        /// Same columns and tenant joins again, narrowed to the memberships of one user.
        /// </summary>
        const string GetUsersGroupsQuery = @"
        SELECT DISTINCT
            up.FirstName
            ,up.LastName
            ,u.Email as PrimaryEmail
            ,u.UserId as SynemexUserId
            ,u.Email as SynemexUserName
            ,u.ExternalIdentifier as ExternalUserId
            ,gp.Name as [Group]
            ,COALESCE(g.systemId, g.reference) as ExternalGroupId
            ,gu.RoleId as [Role]
            ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        WHERE u.UserId = @userId
        FOR JSON PATH
        ";

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER makes the result a single JSON object rather than an array, so it
        /// can be read straight into one Group.
        /// </summary>
        const string GetGroupByIdSQL = @"
		select * 
		from [dbo].[vw_Group_Get]
		where groupId = @GroupId
		FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
		";

        /// <summary>
        /// Matches a reference against SystemId or Reference with no tenant filter, and the SQL
        /// does not limit the result to one row.
        /// </summary>
        const string GetGroupIdByReference = @"
        select [GroupId]
        from [dbo].[Groups]
        where SystemId = @groupReference
        OR Reference = @groupReference
        ";

        /// <summary>
        /// Returns rows in the GroupModel shape. GroupId1 holds the external reference, preferring
        /// SystemId. ParentReference is the owning organisation's SystemId or Reference.
        /// SubgroupType is always an empty string. The filter is TenantId plus a match on either
        /// reference column.
        /// </summary>
        const string GetGroupByReferenceInHierarchy = @"
        SELECT 
	        gpList.GroupId
	        ,COALESCE(gpList.SystemId, gpList.Reference) as GroupId1
	        ,gpList.Name as GroupName
	        ,gpList.GroupTypeName as GroupType
	        ,gpList.StartDate
	        ,gpList.EndDate
	        ,gpList.OrganisationId as ParentId
	        ,COALESCE(o.SystemId, o.Reference) as ParentReference
	        ,'' as SubgroupType
        FROM [dbo].[GroupsListing] gpList
        INNER JOIN Organisations o on o.OrganisationId = gpList.OrganisationId
        WHERE gpList.TenantId = @tenantId
            AND (gpList.SystemId = @groupReference
                OR gpList.Reference = @groupReference)
        FOR JSON PATH
        ";

        /// <summary>
        /// Returns one GroupId per membership row of the user.
        /// </summary>
        const string GetGroupIdsByUserId = @"
        select [GroupId]
        from [dbo].[GroupUsers]
        where UserId = @UserId
        ";

        /// <summary>
        /// The self-join on the same tenant and group finds everyone who shares at least one group
        /// with the given user. The user's own row joins to itself, so the result includes the
        /// user.
        /// </summary>
        const string GetUserIdsByUserId = @"
        select distinct gu2.[UserId]
        from [dbo].[GroupUsers] as gu1
        inner join [dbo].[GroupUsers] as gu2 on gu1.TenantId = gu2.TenantId and gu1.GroupId = gu2.GroupId
        where gu1.UserId = @UserId
        ";

        /// <summary>
        /// Returns every group of the tenant from the view as a JSON array.
        /// </summary>
        const string GetGroupsByTenantIdSQL = @"
        SELECT * 
        FROM [dbo].[vw_Group_Get]
        WHERE TenantId = @TenantId
        FOR JSON PATH
        ";

        /// <summary>
        /// The offset is pageNumber*pageSize, so pages are zero-based. For example, pageNumber 2
        /// with pageSize 50 skips 100 rows and returns rows 101 to 150. ORDER BY Name is required
        /// here, because OFFSET/FETCH cannot be used without an ORDER BY.
        /// </summary>
        const string GetGroupsByTenantIdPaginatedSQL = @"
        SELECT 
			gpList.GroupId
			,COALESCE(gpList.SystemId, gpList.Reference) as GroupId1
			,gpList.Name as GroupName
			,gpList.GroupTypeName as GroupType
			,gpList.StartDate
			,gpList.EndDate
			,gpList.OrganisationId as ParentId
			,COALESCE(o.SystemId, o.Reference) as ParentReference
			,'' as SubgroupType
        FROM [dbo].[GroupsListing] gpList
		INNER JOIN Organisations o on o.OrganisationId = gpList.OrganisationId
        WHERE gpList.TenantId = @tenantid
        ORDER BY Name
        OFFSET (@pageNumber)*@pageSize ROWS
        FETCH NEXT @pageSize ROWS ONLY
        FOR JSON PATH
";

        /// <summary>
        /// Counts the distinct (GroupId, UserId) pairs first, because after the DELETE those rows
        /// are gone. The count and the DELETE use the same join conditions. o.OrganisationId =
        /// g.OrganisationId limits the organisation join to the group's own organisation in the
        /// tenant. The final SELECT returns the count as text, which RemoveAllUsersFromGroup reads
        /// as an int.
        /// </summary>
        const string RemoveAllUsersFromGroupSQL = @"
        DECLARE @deleteCount int = 0;
        SET @deleteCount = 
	        (
		        SELECT COUNT(*) FROM
		        (
			        SELECT DISTINCT gu.[GroupId],gu.[UserId]
			        FROM [dbo].[GroupUsers] gu
			        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
                        AND (g.SystemId = @groupReference 
                        OR g.Reference = @groupReference)
			        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
                        AND o.TenantId = @tenantId
		                AND o.OrganisationId = g.OrganisationId 
                        AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
		        ) as countQuery
	        )

        DELETE gu
	    FROM [dbo].[GroupUsers] gu
		INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
            AND (g.SystemId = @groupReference 
            OR g.Reference = @groupReference)
		INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
            AND o.TenantId = @tenantId
		    AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1

        SELECT CAST(@deleteCount as varchar)
        ";

        const string RemoveUserFromGroupByUserId3SQL = @"
        DECLARE @deleteCount int = 0;
        SET @deleteCount = 
            (
                SELECT COUNT(*) FROM
                (
	                SELECT DISTINCT gu.[GroupId], gu.[UserId]
			        FROM [dbo].[GroupUsers] gu
			        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
				        AND (g.SystemId = @groupReference 
				        OR g.Reference = @groupReference) 
			        INNER JOIN dbo.[Users] u on u.UserId = gu.UserId 
				        AND u.ExternalIdentifier = @userId3
			        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
                        AND o.TenantId = @tenantId 
                        AND o.OrganisationId = g.OrganisationId 
                        AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
                ) as countQuery
            )

        DELETE gu
        FROM [dbo].[GroupUsers] gu
        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
	        AND (g.SystemId = @groupReference 
	        OR g.Reference = @groupReference) 
        INNER JOIN dbo.[Users] u on u.UserId = gu.UserId 
	        AND u.ExternalIdentifier = @userId3
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
            AND o.TenantId = @tenantId 
            AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1

        SELECT CAST(@deleteCount as varchar)
        ";

        /// <summary>
        /// Deletes the group rows whose SystemId or Reference matches, when the group belongs to an
        /// organisation in the given tenant.
        /// </summary>
        const string RemoveGroupByReferenceSQL = @"
        DELETE g
        FROM [dbo].[Groups] g
	    INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
		    AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
	    WHERE g.SystemId = @groupReference 
            OR g.Reference = @groupReference
        ";

        /// <summary>
        /// No tenant or hierarchy join; groups are picked only by organisation and group type.
        /// </summary>
        const string GetGroupByTypeAndOrganisationSQL = @"
        select * 
        from [dbo].[vw_Group_Get]
        where organisationid = @organisationId AND groupTypeId = @groupTypeId
        FOR JSON PATH
        ";

        const string GetGroupsForBulkExportSQL = @"
        SELECT vwGRg.*
        FROM [dbo].[vw_GroupRecord_Get] AS vwGRg
        INNER JOIN [dbo].[Organisations] AS o 
            ON vwGRg.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1 
        WHERE o.OrganisationId = @organisationId
            AND (@includeArchived = 1 OR vwGRg.Archived = 0)
        FOR JSON PATH";

        const string GetGroupIdsByReferencesQuery = @"
        SELECT SystemId AS GroupReference, GroupId AS Id
        FROM [dbo].[Groups] o
          INNER JOIN @References r
            ON o.SystemId = r.String
        FOR JSON PATH;
        ";

        /// <summary>
        /// Returns one row per matched group: the SystemId, plus the full view row as a nested
        /// object. JSON_QUERY makes the inner FOR JSON embed as JSON rather than as an escaped
        /// string. As with the ids query, only SystemId is matched.
        /// </summary>
        const string GetGroupsByReferencesSQL = @"
            SELECT 
                g.SystemId AS GroupReference,
                JSON_QUERY(
                    (
                        SELECT g.*
                        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
                    )
                ) AS [GroupData]
            FROM [dbo].[vw_Group_Get] g
            INNER JOIN @References r
                ON g.SystemId = r.String
            FOR JSON PATH;
        ";


        /// <summary>
        /// Yields a single true row when any group has this Reference and no row otherwise.
        /// SystemId is not checked.
        /// </summary>
        const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Groups]
where [Reference] = @GroupReference
";

        /// <summary>
        /// All dependencies are injected; nothing is created or opened here.
        /// </summary>
        public GroupDataService(IConnectionProvider connectionProvider, NoHierachyRLSConnectionProvider noHierachyConnectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<GroupDataService> log, IMyprogressUserDataService myprogressUserDataService, IReportingDataService reportingDataService)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
            _myprogressUserDataService = myprogressUserDataService;
            _repoReportingDataService = reportingDataService;
        }

        public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
        {
            // Typed as Guid? so that a reference with no group can come back empty instead of as a
            // zero Guid.
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GroupDataService.GetGroupIdByReference, new SqlParameter("groupReference", reference));
        }

        public async Task<GroupModel> GetGroupByReferenceInHierarchyAsync(string reference, string topLevelOrgId)
        {
            try
            {
                // The query filters by tenant and reference, and the first row is taken. This
                // returns null when nothing matches, which DeleteGroupByIdentifier relies on.
                var dataResult = await _connectionProvider.ExecuteListQueryAsync<GroupModel>(GroupDataService.GetGroupByReferenceInHierarchy, new[] { new SqlParameter("groupReference", reference), new SqlParameter("tenantId", topLevelOrgId) });
                return dataResult.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Rethrows whatever the query raised; nothing is logged or wrapped.
                throw ex;
            }
        }
        public async Task<List<GroupModel>> GetGroupsByTenantIdPaginated(string tenantId, int pageNumber, int pageSize)
        {
            // pageNumber is zero-based (see GetGroupsByTenantIdPaginatedSQL), and pageSize sets
            // both the offset multiplier and the fetch count.
            var dataResult = await _connectionProvider.ExecuteListQueryAsync<GroupModel>(GroupDataService.GetGroupsByTenantIdPaginatedSQL, new[] { new SqlParameter("tenantId", tenantId), new SqlParameter("pageNumber", pageNumber), new SqlParameter("pageSize", pageSize) });
            return dataResult;
        }

        public async Task<Dictionary<string, Group>> GetGroupsByReferencesAsync(List<string> references)
        {
            // Each result row carries the reference and the nested Group JSON from
            // GetGroupsByReferencesSQL.
            var dataResult = await _connectionProvider.ExecuteListQueryAsync<DTO.GroupReferenceResult>(GetGroupsByReferencesSQL, new[] { Sql.StringListParameter(nameof(references), references) });
            // ToDictionary throws ArgumentException if two returned rows share a GroupReference,
            // for example two groups with the same SystemId. References that match no group are
            // simply absent from the dictionary.
            return dataResult.ToDictionary(o=> o.GroupReference, o=>o.GroupData);
        }

        public async Task<Dictionary<string, Guid>> GetGroupIdsByReferencesAsync(List<string> references)
        {
            var dataResult = await _connectionProvider.ExecuteListQueryAsync<DTO.ReferenceResult>(GetGroupIdsByReferencesQuery, new[] { Sql.StringListParameter(nameof(references), references) });
            // Keys are the matched SystemIds. As above, duplicate keys make ToDictionary throw,
            // and unmatched references are absent.
            return dataResult.ToDictionary(o => o.Reference, o => o.Id);
        }

        public async Task<Group> GetGroupById(Guid id)
        {
            // Reads the single object produced by WITHOUT_ARRAY_WRAPPER.
            var group = await _connectionProvider.ExecuteQueryAsync<Group>(GroupDataService.GetGroupByIdSQL, new SqlParameter("groupId", id));

            // Replaces a missing Users collection with an empty list so callers can enumerate it
            // without a null check.
            if (group.Users == null)
            {
                group.Users = new List<User>();
            }


            return group;
        }

        public async Task<List<Group>> GetGroupsByTenantId(Guid tenantId)
        {
            // Unlike GetGroupById, this does not replace a null Users list on the returned groups.
            var group = await _connectionProvider.ExecuteQueryAsync<List<Group>>(GroupDataService.GetGroupsByTenantIdSQL, new SqlParameter("tenantId", tenantId));

            return group;

        }

        /// <summary>
        /// Order: the stored procedure update, then myprogress, where errors are swallowed, then
        /// reporting, but only when tenantId is non-empty. Last comes a fresh read, so the caller
        /// gets the stored state rather than the input object.
        /// </summary>
        public async Task<Group> UpdateGroup(Guid id, Group group, string tenantId)
        {


            var jsonObj = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            // The whole group goes to the procedure as one JSON string, serialized with the
            // injected options.
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupDataService.GroupUpdateSP, new SqlParameter("groupId", id), new SqlParameter("group", jsonObj));

            // update in myProgress
            try
            {
                await _myprogressUserDataService.UpdateGroup(id, group.OrganisationId, group, tenantId);
            }
            catch
            {
            }

            // An exception from the reporting update is not caught here, so it reaches the caller
            // after the main database has already been updated.
            if (!String.IsNullOrEmpty(tenantId))
            {
                //update in bi table
                await _repoReportingDataService.UpdateGroup(id, group, tenantId);
            }

            // Re-reads through the hierarchy provider, so Users is never null in the result.
            return await GetGroupById(id);
        }

        public async Task<Group> CreateGroup(Group group, string tenantId)
        {
            var jsonObj = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            // The procedure returns the new GroupId, which the rest of the method depends on.
            Guid groupId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(GroupDataService.GroupCreateSP, new SqlParameter("group", jsonObj));

            // create in myProgress
            try
            {
                // myprogress gets the caller's group object together with the new id, not the
                // re-read copy.
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
            }
            catch
            {
            }

            // Re-reads the stored group so that reporting and the caller see database values
            // rather than the input object.
            group = await GetGroupById(groupId);

            // send to BI database

            try
            {
                //update in bi table
                await _repoReportingDataService.CreateGroup(group, tenantId);
            }
            catch { }

            // Reporting errors are swallowed, so this returns even when the reporting insert
            // failed.
            return group;
        }

        public async Task DeleteGroup(Guid id, string tenantId)
        {
            // The main delete runs first; failures there propagate and skip both downstream
            // deletes.
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupDataService.GroupDeleteSP, new SqlParameter("groupId", id));
            // delete in myProgress
            try
            {
                // Each downstream delete has its own try block, so a myprogress failure does not
                // skip the reporting delete.
                await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
            }
            catch
            {
            }

            try
            {
                //delete in bi table
                await _repoReportingDataService.DeleteGroup(id, tenantId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the NoHierachyRLS provider; the query checks only the Reference column.
        /// </summary>
        public async Task<bool> ReferenceExists(string reference)
        {
            var data = await _noHierachyConnectionProvider
                .ExecuteScalarAsync<bool?>(GroupDataService.GetExistsReference, new SqlParameter("groupReference", reference));            
            // No matching row gives a null scalar, which is treated as false.
            return data ?? false;
        }

        public async Task<List<Group>> GetGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId)
        {
            // Groups come back exactly as read; a null Users list is not replaced here.
            var listResult = await _noHierachyConnectionProvider
                .ExecuteListQueryAsync<Group>(GroupDataService.GetGroupByTypeAndOrganisationSQL, new[] { new SqlParameter("groupTypeId", groupTypeId), new SqlParameter("organisationId", organisationId) });
            return listResult;

        }

        /// <summary>
        /// Same steps as UpdateGroup but on the NoHierachyRLS provider, and without any myprogress
        /// call.
        /// </summary>
        public async Task<Group> UpdateGroupNonHierarchy(Guid id, Group group, string tenantId)
        {
            var jsonObj = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            await _noHierachyConnectionProvider
                .ExecuteNonQueryStoredProcedureAsync(GroupDataService.GroupUpdateSP, new SqlParameter("groupId", id), new SqlParameter("group", jsonObj));

            // As in UpdateGroup, a reporting failure here propagates after the main update is
            // done.
            if (!String.IsNullOrEmpty(tenantId))
            {
                //update in bi table
                await _repoReportingDataService.UpdateGroup(id, group, tenantId);
            }

            // Re-reads through the same provider that performed the write.
            return await GetGroupByIdNonHierarchy(id);
        }

        /// <summary>
        /// Mirrors CreateGroup, but the write and the re-read both use the NoHierachyRLS provider.
        /// </summary>
        public async Task<Group> CreateGroupNonHierarchy(Group group, string tenantId)
        {
            var jsonObj = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            Guid groupId = await _noHierachyConnectionProvider
                .ExecuteScalarStoredProcedureAsync<Guid>(GroupDataService.GroupCreateSP, new SqlParameter("group", jsonObj));

            // create in myProgress
            try
            {
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
            }
            catch
            {
            }

            // Re-reads the new group, so reporting gets the stored values.
            group = await GetGroupByIdNonHierarchy(groupId);

            // send to BI database

            try
            {
                //update in bi table
                await _repoReportingDataService.CreateGroup(group, tenantId);
            }
            catch { }

            return group;
        }

        public async Task<Group> GetGroupByIdNonHierarchy(Guid id)
        {
            // Same query as GetGroupById, run through the NoHierachyRLS provider.
            var group = await _noHierachyConnectionProvider
                .ExecuteQueryAsync<Group>(GroupDataService.GetGroupByIdSQL, new SqlParameter("groupId", id));

            if (group.Users == null)
            {
                group.Users = new List<User>();
            }

            return group;
        }

        public async Task<List<DTO.GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived)
        {
            // The organisation id names the root of the subtree to export; see
            // GetGroupsForBulkExportSQL.
            var listResult = await _connectionProvider.ExecuteListQueryAsync<DTO.GroupRecord>(
                    GetGroupsForBulkExportSQL,
                    new[]
                    {
                        new SqlParameter("organisationId", organisationId),
                        new SqlParameter("includeArchived", includeArchived)
                    });
            return listResult;
        }

        /// <summary>
        /// This will get all groupIds that user belongs to
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<List<Guid>> GetGroupIdsForUserId(Guid userId)
        {
            // One entry per membership row; no tenant filter is applied.
            var dataResult = await _connectionProvider.ExecuteListScalarQueryAsync<Guid>(GetGroupIdsByUserId, new SqlParameter("userId", userId));
            return dataResult;
        }

        public async Task<List<Guid>> GetUserIdsByGroupMembership(Guid userId)
        {
            // Includes the given user whenever that user belongs to at least one group.
            var dataResult = await _connectionProvider.ExecuteListScalarQueryAsync<Guid>(GetUserIdsByUserId, new SqlParameter("userId", userId));
            return dataResult;
        }

        public async Task<List<DTO.UserInGroup>> GetUsersInGroupsByReferencesAsync(List<string> groupReferences, string tenantId)
        {
            var result = new List<DTO.UserInGroup>();

            // A null or empty list returns an empty result without touching the database.
            if (groupReferences == null || groupReferences.Count == 0)
            {
                return result;
            }

            // Partition groups into batches of 2000
            int batchStart = 0;
            // Batches of 2000 references plus the tenantId parameter give 2001 parameters, under
            // SQL Server's limit of 2100 per command. For example, 4500 references run as three
            // queries covering items 0–1999, 2000–3999 and 4000–4499.
            while (batchStart < groupReferences.Count)
            {
                // Restarts from the head of the list on every pass, skipping batchStart items.
                var groupReferencesBatch = groupReferences.Skip(batchStart).Take(2000).ToList();

                // Dynamically build parameterized query
                var parameters = new List<SqlParameter>
          {
            new SqlParameter("tenantId", tenantId)
          };

                var referenceBuilder = new StringBuilder();
                for (int i = 0; i < groupReferencesBatch.Count; i++)
                {
                    // Parameter names restart at @Reference0 for each batch, which is fine because
                    // each batch is a separate command.
                    var paraName = $"@Reference{i}";
                    referenceBuilder.Append(paraName);
                    // The separator is left off after the last item. A batch of three gives
                    // "@Reference0, @Reference1, @Reference2".
                    if (i < groupReferencesBatch.Count - 1)
                    {
                        referenceBuilder.Append(", ");
                    }
                    parameters.Add(new SqlParameter(paraName, groupReferencesBatch[i]));
                }

                // Both {0} slots receive the same list, so each reference is tested against
                // SystemId and against Reference.
                var sql = string.Format(GroupDataService.GetUsersInGroupsByReferencesQuery, referenceBuilder);

                var dataResultBatch = await _connectionProvider.ExecuteListQueryAsync<DTO.UserInGroup>(sql, parameters.ToArray());
                // Results are appended batch by batch. DISTINCT in the SQL applies only within a
                // single batch.
                result.AddRange(dataResultBatch);

                batchStart += 2000;
            }
            return result;
        }

        public async Task<List<DTO.UserInGroup>> GetUsersInTenantAsync(string tenantId)
        {
            // Dynamically build parameterized query
            var parameters = new List<SqlParameter>()
            {
                new SqlParameter("tenantId", tenantId)
            };

            // Returns every membership under the tenant's organisations, with no paging.
            var dataResult = await _connectionProvider.ExecuteListQueryAsync<DTO.UserInGroup>(GetUsersInTenantQuery, parameters.ToArray());

            return dataResult;
        }

        public async Task<List<DTO.UserInGroup>> GetUsersGroups(string userId, string tenantId)
        {
            // Dynamically build parameterized query
            var parameters = new List<SqlParameter>()
            {
                new SqlParameter("tenantId", tenantId),
                new SqlParameter("userId", userId)
            };

            // userId is matched against Users.UserId, not against ExternalIdentifier.
            var dataResult = await _connectionProvider.ExecuteListQueryAsync<DTO.UserInGroup>(GetUsersGroupsQuery, parameters.ToArray());

            return dataResult;
        }

        public async Task<int> RemoveAllUsersFromGroup(string reference, string topLevelOrgId)
        {
            // The number returned is the count of distinct (group, user) pairs taken just before
            // the delete, not a rows-affected figure from the connection.
            var noItemsAffected = await _connectionProvider.ExecuteQueryAsync<int>(
                GroupDataService.RemoveAllUsersFromGroupSQL,
                new SqlParameter("tenantId", topLevelOrgId),
                new SqlParameter("groupReference", reference)
            );

            return noItemsAffected;
        }


        public async Task<int> RemoveUserFromGroupByUserId3(string reference, string userId3, string topLevelOrgId)
        {
            // userId3 is matched against Users.ExternalIdentifier; the result is the count taken
            // before the delete.
            var noItemsAffected = await _connectionProvider.ExecuteQueryAsync<int>(
                GroupDataService.RemoveUserFromGroupByUserId3SQL,
                new SqlParameter("tenantId", topLevelOrgId),
                new SqlParameter("userId3", userId3),
                new SqlParameter("groupReference", reference)
            );

            return noItemsAffected;
        }

        /// <summary>
        /// Returns 0 when no group in the tenant matches the reference, and 1 after deleting it
        /// through DeleteGroup. That means the stored procedure runs and then the myprogress and
        /// reporting deletes follow.
        /// </summary>
        public async Task<int> DeleteGroupByIdentifier(string reference, string topLevelOrgId)
        {
            try
            {    
                var group = await GetGroupByReferenceInHierarchyAsync(reference, topLevelOrgId);
                if (group == null)
                {
                    return 0;                
                }

                // Treats a zero Guid as no group, so DeleteGroup is never called with an empty id.
                if(group.GroupId == Guid.Empty)
                {
                    return 0;                 
                }

                // topLevelOrgId is passed on as the tenantId for the downstream deletes.
                await DeleteGroup(group.GroupId, topLevelOrgId);
                return 1;
            }
            catch (Exception ex)
            {
                // Rethrows the error from the lookup or from DeleteGroup without logging it.
                throw ex;
            }

        }
    }
}
