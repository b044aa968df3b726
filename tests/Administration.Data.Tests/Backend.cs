using System.Text.Json;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Services;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Stubs.SqlServer;
using Xunit;

namespace Administration.Data.Tests;

/// <summary>
/// The stand-in on a free port with db/ installed, and GroupDataService wired from the real classes
/// as the example wires it. Each test seeds a tenant of its own.
/// </summary>
public sealed class Backend : IAsyncLifetime
{
    private readonly TdsServer _server = new(0);
    /// <summary>
    /// NewTenant counts this up with Interlocked.Increment, so tenants seeded at the same time
    /// still get distinct numbers.
    /// </summary>
    private int _tenants;

    public ConnectionProvider Primary { get; private set; }
    public ConnectionProvider Myprogress { get; private set; }
    public ConnectionProvider Reporting { get; private set; }
    public GroupDataService Groups { get; private set; }

    public string ConnectionString(string database) =>
        $"Server=127.0.0.1,{_server.Port};Database={database};User Id=tests;Password=tests;Encrypt=False";

    public async Task InitializeAsync()
    {
        Primary = new ConnectionProvider(ConnectionString("Administration"));
        Myprogress = new ConnectionProvider(ConnectionString("Myprogress"));
        Reporting = new ConnectionProvider(ConnectionString("Reporting"));
        Groups = Wire(new MyprogressUserDataService(Myprogress));
        foreach (var (provider, file) in new[] { (Primary, "Administration"), (Myprogress, "Myprogress"), (Reporting, "Reporting") })
        {
            var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", file + ".sql"));
            // GO is a batch separator for client tools, not T-SQL, so the script is cut at lines
            // holding only GO. The pattern is case-sensitive, so only upper-case GO splits. Blank
            // pieces are dropped, and each remaining piece runs as its own command.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => !string.IsNullOrWhiteSpace(b)))
            {
                await provider.ExecuteNonQueryAsync(batch);
            }
        }
    }

    public Task DisposeAsync()
    {
        _server.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The other GroupDataService dependencies come from this fixture, so a test can supply its own
    /// MyprogressUserDataService; the second provider also points at Administration.
    /// </summary>
    public GroupDataService Wire(MyprogressUserDataService myprogress) =>
        new(Primary, new NoHierachyRLSConnectionProvider(ConnectionString("Administration")), new JsonSerializerOptions(JsonSerializerDefaults.Web),
            NullLogger<GroupDataService>.Instance, myprogress, new ReportingDataService(Reporting));

    /// <summary>A tenant with a child organisation (School), a group type, a role and two users, Ada and Alan;
    /// its Key prefixes the references of its groups and users.</summary>
    public async Task<Tenant> NewTenant()
    {
        // With n = 3 the key is "t3-", the tenant's hierarchy path is "/3/" and the school's is
        // "/3/1/", under it. The users' external ids are "t3-ada" and "t3-alan".
        var n = Interlocked.Increment(ref _tenants);
        var tenant = new Tenant(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), $"t{n}-");
        // The tenant's own organisation row uses the tenant Id as its OrganisationId.
        await Primary.ExecuteNonQueryAsync(@"
            INSERT INTO [dbo].[Organisations] (OrganisationId, TenantId, SystemId, Reference, OrganisationHierarchy)
            VALUES (@tenantId, @tenantId, NULL, NULL, @reference), (@organisationId, @tenantId, NULL, NULL, @organisationReference);
            INSERT INTO [dbo].[GroupTypes] (GroupTypeId, Name) VALUES (@groupTypeId, 'Class');
            INSERT INTO [dbo].[Users] (UserId, Email, ExternalIdentifier) VALUES (@userId, 'ada@example.org', @userIdentifier), (@userId2, 'alan@example.org', @externalId);
            INSERT INTO [dbo].[UserProperties] (UserId, FirstName, LastName) VALUES (@userId, 'Ada', 'Lovelace'), (@userId2, 'Alan', 'Turing');",
            new SqlParameter(Strings.pTenantId, tenant.Id), new SqlParameter(Strings.pOrganisationId, tenant.School),
            new SqlParameter(Strings.pGroupTypeId, tenant.Type), new SqlParameter(Strings.pUserId, tenant.Ada),
            new SqlParameter(Strings.pUserId2, tenant.Alan), new SqlParameter(Strings.pReference, $"/{n}/"), new SqlParameter(Strings.pOrganisationReference, $"/{n}/1/"),
            new SqlParameter(Strings.pUserIdentifier, tenant.Key + "ada"), new SqlParameter(Strings.pExternalId, tenant.Key + "alan"));
        return tenant;
    }

    /// <summary>
    /// Reference and a given SystemId get the tenant's key in front, so values repeated across
    /// tests stay distinct. A null SystemId stays null, and the organisation defaults to School.
    /// </summary>
    public Task<Group> CreateGroup(Tenant tenant, string name, string reference, string systemId = null, bool archived = false, Guid? organisationId = null) =>
        Groups.CreateGroup(new Group
        {
            OrganisationId = organisationId ?? tenant.School, GroupTypeId = tenant.Type, Name = name,
            Reference = tenant.Key + reference, SystemId = systemId == null ? null : tenant.Key + systemId, Archived = archived
        }, tenant.Id.ToString());

    /// <summary>
    /// Writes the membership row straight to Administration, bypassing GroupDataService, with the
    /// tenant's Role Guid as RoleId and the server's UTC time.
    /// </summary>
    public Task AddMember(Tenant tenant, Guid groupId, Guid userId) => Primary.ExecuteNonQueryAsync(@"
        INSERT INTO [dbo].[GroupUsers] (GroupId, UserId, TenantId, RoleId, DateCreated) VALUES (@groupId, @userId, @tenantId, @roleId, SYSUTCDATETIME())",
        new SqlParameter(Strings.pGroupId, groupId), new SqlParameter(Strings.pUserId, userId),
        new SqlParameter(Strings.pTenantId, tenant.Id), new SqlParameter(Strings.pRoleId, tenant.Role));

    /// <summary>The name a downstream store holds for a group, null when it holds none.</summary>
    public static Task<string> StoredName(ConnectionProvider store, Guid groupId) =>
        store.ExecuteScalarAsync<string>("SELECT Name FROM [dbo].[Groups] WHERE GroupId = @groupId", new SqlParameter(Strings.pGroupId, groupId));
}

public record Tenant(Guid Id, Guid School, Guid Type, Guid Role, Guid Ada, Guid Alan, string Key)
{
    /// <summary>
    /// The tenant Id as text, the form that CreateGroup passes to GroupDataService.
    /// </summary>
    public string Tid => Id.ToString();
}
