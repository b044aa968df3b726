// The back end's part in short: the real classes wired together, db/ installed, then the group jobs
// in order, each printing what it returns and what the three databases then hold.
using System.Text.Json;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;

using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Services;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

var server = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("ADMINISTRATION_SQL_SERVER") ?? "127.0.0.1,14330";
string ConnectionString(string database, string user) => $"Server={server};Database={database};User Id={user};Password=example;Encrypt=False";

var primary = new ConnectionProvider(ConnectionString("Administration", "administration"));
var noHierarchy = new NoHierachyRLSConnectionProvider(ConnectionString("Administration", "administration_nohierarchy"));
var myprogress = new ConnectionProvider(ConnectionString("Myprogress", "administration"));
var reporting = new ConnectionProvider(ConnectionString("Reporting", "administration"));
using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var groups = new GroupDataService(primary, noHierarchy, new JsonSerializerOptions(JsonSerializerDefaults.Web),
    loggerFactory.CreateLogger<GroupDataService>(), new MyprogressUserDataService(myprogress), new ReportingDataService(reporting));

foreach (var (provider, file) in new[] { (primary, "Administration"), (myprogress, "Myprogress"), (reporting, "Reporting") })
{
    var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", file + ".sql"));
    foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => !string.IsNullOrWhiteSpace(b)))
    {
        await provider.ExecuteNonQueryAsync(batch);
    }
}

// A tenant (its top-level organisation) with a child organisation, a group type and two users.
Guid tenant = Guid.NewGuid(), school = Guid.NewGuid(), classType = Guid.NewGuid(), ada = Guid.NewGuid(), alan = Guid.NewGuid();
await primary.ExecuteNonQueryAsync(@"
    INSERT INTO [dbo].[Organisations] (OrganisationId, TenantId, SystemId, Reference, OrganisationHierarchy)
    VALUES (@tenantId, @tenantId, 'T-1', 'tenant', '/1/'), (@organisationId, @tenantId, 'S-1', 'school', '/1/1/');
    INSERT INTO [dbo].[GroupTypes] (GroupTypeId, Name) VALUES (@groupTypeId, 'Class');
    INSERT INTO [dbo].[Users] (UserId, Email, ExternalIdentifier) VALUES (@userId, 'ada@example.org', 'U-1'), (@userId2, 'alan@example.org', 'U-2');
    INSERT INTO [dbo].[UserProperties] (UserId, FirstName, LastName) VALUES (@userId, 'Ada', 'Lovelace'), (@userId2, 'Alan', 'Turing');",
    new SqlParameter(Strings.pTenantId, tenant), new SqlParameter(Strings.pOrganisationId, school),
    new SqlParameter(Strings.pGroupTypeId, classType), new SqlParameter(Strings.pUserId, ada), new SqlParameter(Strings.pUserId2, alan));

async Task Show(string step, object result)
{
    Console.WriteLine($"{step}: {JsonSerializer.Serialize(result)}");
    Console.WriteLine($"  primary: {JsonSerializer.Serialize(await primary.ExecuteListQueryAsync<Dictionary<string, object>>("SELECT Reference, Name, Users FROM [dbo].[vw_Group_Get] FOR JSON PATH"))}");
    Console.WriteLine($"  myprogress: {JsonSerializer.Serialize(await myprogress.ExecuteListQueryAsync<Dictionary<string, object>>("SELECT * FROM [dbo].[Groups] FOR JSON PATH"))}");
    Console.WriteLine($"  reporting: {JsonSerializer.Serialize(await reporting.ExecuteListQueryAsync<Dictionary<string, object>>("SELECT * FROM [dbo].[Groups] FOR JSON PATH"))}");
}

var maths = await groups.CreateGroup(new Group { OrganisationId = school, GroupTypeId = classType, Name = "Maths", SystemId = "G-1", Reference = "maths" }, tenant.ToString());
await Show("CreateGroup", maths);
var science = await groups.CreateGroup(new Group { OrganisationId = school, GroupTypeId = classType, Name = "Science", Reference = "science" }, tenant.ToString());
await Show("CreateGroup", science);

await primary.ExecuteNonQueryAsync(@"
    INSERT INTO [dbo].[GroupUsers] (GroupId, UserId, TenantId, RoleId, DateCreated)
    VALUES (@groupId, @userId, @tenantId, @roleId, SYSUTCDATETIME()), (@groupId, @userId2, @tenantId, @roleId, SYSUTCDATETIME()),
        (@group, @userId, @tenantId, @roleId, SYSUTCDATETIME())",
    new SqlParameter(Strings.pGroupId, maths.GroupId), new SqlParameter(Strings.pGroup, science.GroupId), new SqlParameter(Strings.pUserId, ada),
    new SqlParameter(Strings.pUserId2, alan), new SqlParameter(Strings.pTenantId, tenant), new SqlParameter(Strings.pRoleId, Guid.NewGuid()));
await Show("Members added", "Ada and Alan in Maths, Ada in Science");

await Show("GetGroupById", await groups.GetGroupById(maths.GroupId));
await Show("GetGroupsByTenantId", await groups.GetGroupsByTenantId(tenant));
maths.Name = "Mathematics";
await Show("UpdateGroup", await groups.UpdateGroup(maths.GroupId, maths, tenant.ToString()));
await Show("GetGroupByReferenceInHierarchyAsync", await groups.GetGroupByReferenceInHierarchyAsync("maths", tenant.ToString()));
await Show("GetUsersInGroupsByReferencesAsync", await groups.GetUsersInGroupsByReferencesAsync(new List<string> { "G-1", "science" }, tenant.ToString()));
await Show("RemoveUserFromGroupByUserId3", await groups.RemoveUserFromGroupByUserId3("maths", "U-2", tenant.ToString()));
await Show("DeleteGroupByIdentifier", await groups.DeleteGroupByIdentifier("science", tenant.ToString()));
await groups.DeleteGroup(maths.GroupId, tenant.ToString());
await Show("DeleteGroup", maths.GroupId);
