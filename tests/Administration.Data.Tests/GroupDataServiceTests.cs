/*
 * Exercises GroupDataService against one shared Backend fixture. It checks that group writes reach
 * the primary store and, depending on the method, the Myprogress and Reporting stores, and that
 * reads, reference lookups, membership queries and removals return the expected rows. Each test
 * starts from NewTenant and builds references and system IDs on that result's Key, so tests
 * sharing the fixture's data don't collide on strings. Backend.StoredName reads a group's name
 * from one secondary store and yields null once the group is gone there.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Xunit;

namespace Administration.Data.Tests;

/// <summary>
/// IClassFixture makes xUnit build one Backend and share it across every test in this class, so
/// data persists between tests and separation comes from fresh tenants rather than a reset.
/// </summary>
public class GroupDataServiceTests : IClassFixture<Backend>
{
    private readonly Backend _backend;
    private readonly GroupDataService _groups;

    public GroupDataServiceTests(Backend backend)
    {
        _backend = backend;
        // Most tests call the fixture's own service instance, so whatever the fixture wires into
        // it applies here too.
        _groups = backend.Groups;
    }

    [Fact]
    public async Task CreateGroup_StoresTheGroupInAllThreeStores()
    {
        var t = await _backend.NewTenant();
        var group = await _backend.CreateGroup(t, "Maths", "maths", "G-1");

        Assert.NotEqual(Guid.Empty, group.GroupId);
        // The helper is given unprefixed reference and system ID, yet the stored values carry the
        // Key prefix; a new group also starts unarchived.
        Assert.Equal(("Maths", t.Key + "maths", t.Key + "G-1", t.Id, t.School, false), (group.Name, group.Reference, group.SystemId, group.TenantId, group.OrganisationId, group.Archived));
        Assert.Empty(group.Users);
        // Both secondary stores must hold the same name, showing that creation fans out beyond the
        // primary store.
        Assert.Equal("Maths", await Backend.StoredName(_backend.Myprogress, group.GroupId));
        Assert.Equal("Maths", await Backend.StoredName(_backend.Reporting, group.GroupId));
    }

    [Fact]
    public async Task CreateGroupNonHierarchy_StoresTheGroupInAllThreeStores()
    {
        var t = await _backend.NewTenant();
        // Calling the service directly means the test builds the Group itself and must supply the
        // already prefixed reference and the Tid.
        var group = await _groups.CreateGroupNonHierarchy(new Group { OrganisationId = t.School, GroupTypeId = t.Type, Name = "Art", Reference = t.Key + "art" }, t.Tid);

        Assert.Equal(("Art", t.Key + "art"), (group.Name, group.Reference));
        Assert.Equal("Art", (await _groups.GetGroupById(group.GroupId)).Name);
        Assert.Equal("Art", await Backend.StoredName(_backend.Myprogress, group.GroupId));
        Assert.Equal("Art", await Backend.StoredName(_backend.Reporting, group.GroupId));
    }

    [Fact]
    public async Task UpdateGroup_ReportingFollowsOnlyWithATenant()
    {
        var t = await _backend.NewTenant();
        var group = await _backend.CreateGroup(t, "Maths", "maths");

        group.Name = "Mathematics";
        group.StartDate = new DateTime(2026, 9, 1);
        // With the Tid supplied, the new name reaches all three stores.
        var updated = await _groups.UpdateGroup(group.GroupId, group, t.Tid);
        Assert.Equal(("Mathematics", new DateTime(2026, 9, 1)), (updated.Name, updated.StartDate));
        Assert.Equal("Mathematics", await Backend.StoredName(_backend.Myprogress, group.GroupId));
        Assert.Equal("Mathematics", await Backend.StoredName(_backend.Reporting, group.GroupId));

        group.Name = "Algebra";
        // With "" as the last argument, primary and Myprogress take "Algebra" but Reporting still
        // reads "Mathematics", so the Reporting write follows that argument.
        Assert.Equal("Algebra", (await _groups.UpdateGroup(group.GroupId, group, "")).Name);
        Assert.Equal("Algebra", await Backend.StoredName(_backend.Myprogress, group.GroupId));
        Assert.Equal("Mathematics", await Backend.StoredName(_backend.Reporting, group.GroupId));
    }

    [Fact]
    public async Task UpdateGroupNonHierarchy_WritesPrimaryAndReportingButNotMyprogress()
    {
        var t = await _backend.NewTenant();
        var group = await _backend.CreateGroup(t, "Maths", "maths");

        group.Name = "Mathematics";
        group.Archived = true;
        // This variant writes primary and Reporting only; Myprogress keeps "Maths", as asserted
        // below.
        var updated = await _groups.UpdateGroupNonHierarchy(group.GroupId, group, t.Tid);

        Assert.Equal(("Mathematics", true), (updated.Name, updated.Archived));
        Assert.Equal("Mathematics", await Backend.StoredName(_backend.Reporting, group.GroupId));
        Assert.Equal("Maths", await Backend.StoredName(_backend.Myprogress, group.GroupId));
    }

    [Fact]
    public async Task DeleteGroup_RemovesTheGroupFromAllThreeStores()
    {
        var t = await _backend.NewTenant();
        var group = await _backend.CreateGroup(t, "Maths", "maths");
        // A member is added first so the test can confirm that deletion also clears membership
        // through GetGroupIdsForUserId.
        await _backend.AddMember(t, group.GroupId, t.Ada);

        await _groups.DeleteGroup(group.GroupId, t.Tid);

        // A missing group reads back as an object whose GroupId is Guid.Empty rather than as null;
        // later tests rely on the same convention.
        Assert.Equal(Guid.Empty, (await _groups.GetGroupById(group.GroupId)).GroupId);
        Assert.Empty(await _groups.GetGroupIdsForUserId(t.Ada));
        Assert.Null(await Backend.StoredName(_backend.Myprogress, group.GroupId));
        Assert.Null(await Backend.StoredName(_backend.Reporting, group.GroupId));
    }

    [Fact]
    public async Task DownstreamFailure_IsSwallowedAndTheReportingDeleteStillRuns()
    {
        var t = await _backend.NewTenant();
        // Wire builds a separate GroupDataService whose Myprogress dependency uses the "Empty"
        // connection string, so calls into that store fail, while primary and Reporting behave
        // normally.
        var groups = _backend.Wire(new MyprogressUserDataService(new Administration.Data.Providers.ConnectionProvider(_backend.ConnectionString("Empty"))));

        var group = await groups.CreateGroup(new Group { OrganisationId = t.School, GroupTypeId = t.Type, Name = "Maths", Reference = t.Key + "maths" }, t.Tid);
        Assert.Equal("Maths", (await groups.GetGroupById(group.GroupId)).Name);
        Assert.Equal("Maths", await Backend.StoredName(_backend.Reporting, group.GroupId));

        // DeleteGroup must complete without throwing despite that failure, and the Reporting
        // delete must still happen.
        await groups.DeleteGroup(group.GroupId, t.Tid);
        Assert.Equal(Guid.Empty, (await groups.GetGroupById(group.GroupId)).GroupId);
        Assert.Null(await Backend.StoredName(_backend.Reporting, group.GroupId));
    }

    [Fact]
    public async Task DeleteGroupByIdentifier_DeletesOnlyAKnownGroupOfTheTenant()
    {
        var t = await _backend.NewTenant();
        var other = await _backend.NewTenant();
        var group = await _backend.CreateGroup(t, "Maths", "maths");
        var othersGroup = await _backend.CreateGroup(other, "Art", "art");

        // An unknown reference and another tenant's reference both return 0 and delete nothing;
        // the next check proves the other tenant's group survives.
        Assert.Equal(0, await _groups.DeleteGroupByIdentifier(t.Key + "unknown", t.Tid));
        Assert.Equal(0, await _groups.DeleteGroupByIdentifier(other.Key + "art", t.Tid));
        Assert.Equal(othersGroup.GroupId, (await _groups.GetGroupById(othersGroup.GroupId)).GroupId);

        // The return value is the number of groups deleted, here 1.
        Assert.Equal(1, await _groups.DeleteGroupByIdentifier(t.Key + "maths", t.Tid));
        Assert.Equal(Guid.Empty, (await _groups.GetGroupById(group.GroupId)).GroupId);
        Assert.Null(await Backend.StoredName(_backend.Reporting, group.GroupId));
    }

    [Fact]
    public async Task GetGroupById_ReturnsTheGroupWithItsMembers_OrAnEmptyGroup()
    {
        var t = await _backend.NewTenant();
        var group = await _backend.CreateGroup(t, "Maths", "maths");
        await _backend.AddMember(t, group.GroupId, t.Ada);
        await _backend.AddMember(t, group.GroupId, t.Alan);

        // Both read variants must return the same name, type and members; the array evaluates both
        // calls before the loop starts.
        foreach (var read in new[] { await _groups.GetGroupById(group.GroupId), await _groups.GetGroupByIdNonHierarchy(group.GroupId) })
        {
            Assert.Equal(("Maths", t.Type), (read.Name, read.GroupTypeId));
            // Members are sorted by first name before comparing because the service's own order is
            // not part of the contract tested here.
            Assert.Equal(new[] { ("Ada", "Lovelace", "ada@example.org", t.Ada), ("Alan", "Turing", "alan@example.org", t.Alan) },
                read.Users.Select(u => (u.FirstName, u.LastName, u.Email, u.UserId)).OrderBy(u => u.FirstName));
        }

        // An unknown id yields an empty group whose Users is an empty collection, not null.
        var missing = await _groups.GetGroupById(Guid.NewGuid());
        Assert.Equal(Guid.Empty, missing.GroupId);
        Assert.Empty(missing.Users);
    }

    [Fact]
    public async Task GetGroupsByTenantId_ListsTheTenantsGroups()
    {
        var t = await _backend.NewTenant();
        // This group belongs to a second tenant and must not appear in the list.
        await _backend.CreateGroup(await _backend.NewTenant(), "Other", "other");
        var maths = await _backend.CreateGroup(t, "Maths", "maths");
        await _backend.CreateGroup(t, "Art", "art");
        await _backend.AddMember(t, maths.GroupId, t.Ada);

        var groups = (await _groups.GetGroupsByTenantId(t.Id)).OrderBy(g => g.Name).ToList();

        Assert.Equal(new[] { "Art", "Maths" }, groups.Select(g => g.Name));
        // After sorting by name, index 1 is Maths, the only group with a member.
        Assert.Equal(t.Ada, Assert.Single(groups[1].Users).UserId);
    }

    [Fact]
    public async Task GetGroupsByTenantIdPaginated_ReturnsTheRequestedPageByName()
    {
        var t = await _backend.NewTenant();
        // Groups are created in reverse, with zero-padded names (7 becomes "Group 07"), so any
        // ascending order in the result comes from sorting by name, not insertion.
        for (var i = 10; i >= 0; i--)
        {
            await _backend.CreateGroup(t, $"Group {i:D2}", $"g{i}", $"S{i}");
        }

        // The last two arguments act as page index and page size: page 0 of size 10 gives Group 00
        // to 09, and page 2 of size 4 skips 8 rows, leaving 08, 09 and 10 of the 11 groups.
        var page = await _groups.GetGroupsByTenantIdPaginated(t.Tid, 0, 10);
        var third = await _groups.GetGroupsByTenantIdPaginated(t.Tid, 2, 4);

        Assert.Equal(Enumerable.Range(0, 10).Select(i => $"Group {i:D2}"), page.Select(g => g.GroupName));
        // The paged model maps SystemId to GroupId1, the type name to GroupType and the
        // organisation to ParentId; SubgroupType comes back as "" here.
        Assert.Equal((t.Key + "S0", "Class", t.School, ""), (page[0].GroupId1, page[0].GroupType, page[0].ParentId, page[0].SubgroupType));
        Assert.Equal(new[] { "Group 08", "Group 09", "Group 10" }, third.Select(g => g.GroupName));
    }

    [Fact]
    public async Task GetGroupByTypeAndOrganisation_ReturnsOnlyThatTypeInThatOrganisation()
    {
        var t = await _backend.NewTenant();
        await _backend.CreateGroup(t, "Maths", "maths");
        await _backend.CreateGroup(t, "Art", "art");
        // Staff is created with organisationId t.Id instead of the default t.School, so the
        // organisation filter must leave it out.
        await _backend.CreateGroup(t, "Staff", "staff", organisationId: t.Id);

        var groups = await _groups.GetGroupByTypeAndOrganisation(t.School, t.Type);

        Assert.Equal(new[] { "Art", "Maths" }, groups.Select(g => g.Name).Order());
    }

    [Fact]
    public async Task ReferenceLookups_FindGroupsByReferenceAndSystemId()
    {
        var t = await _backend.NewTenant();
        var other = await _backend.NewTenant();
        var maths = await _backend.CreateGroup(t, "Maths", "maths", "G-1");
        var art = await _backend.CreateGroup(t, "Art", "art", "G-2");
        await _backend.AddMember(t, art.GroupId, t.Alan);

        // ReferenceExists matches the Reference column only, so a system ID such as "G-1" returns
        // false.
        Assert.True(await _groups.ReferenceExists(t.Key + "maths"));
        Assert.False(await _groups.ReferenceExists(t.Key + "G-1"));
        Assert.False(await _groups.ReferenceExists(t.Key + "unknown"));

        // GetGroupIdByReferenceAsync matches either reference or system ID and returns null when
        // neither fits.
        Assert.Equal(maths.GroupId, await _groups.GetGroupIdByReferenceAsync(t.Key + "maths"));
        Assert.Equal(maths.GroupId, await _groups.GetGroupIdByReferenceAsync(t.Key + "G-1"));
        Assert.Null(await _groups.GetGroupIdByReferenceAsync(t.Key + "unknown"));

        var model = await _groups.GetGroupByReferenceInHierarchyAsync(t.Key + "art", t.Tid);
        Assert.Equal((art.GroupId, t.Key + "G-2", "Art", "Class", t.School), (model.GroupId, model.GroupId1, model.GroupName, model.GroupType, model.ParentId));
        // The hierarchy lookup is tenant scoped: the same reference under another tenant's Tid
        // returns null.
        Assert.Null(await _groups.GetGroupByReferenceInHierarchyAsync(t.Key + "art", other.Tid));

        var references = new List<string> { t.Key + "G-1", t.Key + "G-2", t.Key + "art" };
        // Results are keyed by system ID: "art" is only a reference, so it produces no key, and
        // each returned group carries its members.
        var groups = await _groups.GetGroupsByReferencesAsync(references);
        Assert.Equal(new[] { t.Key + "G-1", t.Key + "G-2" }, groups.Keys.Order());
        Assert.Equal(("Art", art.GroupId, t.Alan), (groups[t.Key + "G-2"].Name, groups[t.Key + "G-2"].GroupId, groups[t.Key + "G-2"].Users.Single().UserId));
        Assert.Equal("Maths", groups[t.Key + "G-1"].Name);

        // The id map uses the same keying, so "art" is again absent.
        var ids = await _groups.GetGroupIdsByReferencesAsync(references);
        Assert.Equal(new Dictionary<string, Guid> { [t.Key + "G-1"] = maths.GroupId, [t.Key + "G-2"] = art.GroupId }, ids);
    }

    [Fact]
    public async Task MembershipQueries_ReturnTheMembersAndTheirGroups()
    {
        var t = await _backend.NewTenant();
        var maths = await _backend.CreateGroup(t, "Maths", "maths", "G-1");
        var art = await _backend.CreateGroup(t, "Art", "art");
        await _backend.AddMember(t, maths.GroupId, t.Ada);
        await _backend.AddMember(t, maths.GroupId, t.Alan);
        await _backend.AddMember(t, art.GroupId, t.Ada);

        var adas = await _groups.GetUsersGroups(t.Ada.ToString(), t.Tid);
        // ExternalGroupId is the system ID when one exists (Maths gives "G-1") and the reference
        // otherwise (Art, created without one, gives "art").
        Assert.Equal(new[] { ("Art", t.Key + "art"), ("Maths", t.Key + "G-1") }, adas.Select(u => (u.Group, u.ExternalGroupId)).Order());
        // Row 0 is taken unsorted; the fields checked belong to Ada and are the same on both of
        // her rows, so row order does not matter.
        var row = adas[0];
        Assert.Equal(("Ada", "Lovelace", "ada@example.org", "ada@example.org", t.Ada, t.Key + "ada", t.Role),
            (row.FirstName, row.LastName, row.PrimaryEmail, row.SynemexUserName, row.SynemexUserId, row.ExternalUserId, row.Role));
        // The join date is only required to be within five minutes of UTC now, which tolerates
        // slow test runs.
        Assert.True(DateTime.UtcNow - row.DateJoinedGroup < TimeSpan.FromMinutes(5));

        var inGroups = await _groups.GetUsersInGroupsByReferencesAsync(new List<string> { t.Key + "G-1" }, t.Tid);
        Assert.Equal(new[] { "Ada", "Alan" }, inGroups.Select(u => u.FirstName).Order());
        // The count is per membership, not per user: Ada in two groups plus Alan in one gives 3.
        Assert.Equal(3, (await _groups.GetUsersInTenantAsync(t.Tid)).Count);

        Assert.Equal(new[] { maths.GroupId, art.GroupId }.Order(), (await _groups.GetGroupIdsForUserId(t.Ada)).Order());
        // Users sharing any group with Alan include Alan himself; he is only in Maths, with Ada.
        Assert.Equal(new[] { t.Ada, t.Alan }.Order(), (await _groups.GetUserIdsByGroupMembership(t.Alan)).Order());
    }

    [Fact]
    public async Task GetUsersInGroupsByReferencesAsync_JoinsBatchesAndAnswersEmptyForNoReferences()
    {
        var t = await _backend.NewTenant();
        var first = await _backend.CreateGroup(t, "First", "first");
        var last = await _backend.CreateGroup(t, "Last", "last");
        await _backend.AddMember(t, first.GroupId, t.Ada);
        await _backend.AddMember(t, last.GroupId, t.Alan);
        // Of 2001 references, the two real ones sit at indexes 0 and 2000, so both ends of the
        // list must be searched and any split into batches has to join its results.
        var references = Enumerable.Range(0, 2001).Select(i => $"{t.Key}none{i}").ToList();
        references[0] = t.Key + "first";
        references[2000] = t.Key + "last";

        var users = await _groups.GetUsersInGroupsByReferencesAsync(references, t.Tid);

        Assert.Equal(new[] { ("First", "Ada"), ("Last", "Alan") }, users.Select(u => (u.Group, u.FirstName)).Order());
        // Both null and an empty list return an empty result instead of throwing.
        Assert.Empty(await _groups.GetUsersInGroupsByReferencesAsync(null, t.Tid));
        Assert.Empty(await _groups.GetUsersInGroupsByReferencesAsync(new List<string>(), t.Tid));
    }

    [Fact]
    public async Task GetGroupsForBulkExport_IncludesDescendantsAndArchivedOnlyWhenAsked()
    {
        var t = await _backend.NewTenant();
        // Staff sits under t.Id while Maths and Old use the default t.School, giving two
        // organisation levels for the export.
        await _backend.CreateGroup(t, "Staff", "staff", organisationId: t.Id);
        await _backend.CreateGroup(t, "Maths", "maths", "G-1");
        await _backend.CreateGroup(t, "Old", "old", archived: true);

        // The second argument controls whether archived groups are included.
        var current = await _groups.GetGroupsForBulkExport(t.Id, false);
        var all = await _groups.GetGroupsForBulkExport(t.Id, true);

        Assert.Equal(new[] { "Maths", "Staff" }, current.Select(g => g.Name).Order());
        Assert.Equal(new[] { "Maths", "Old", "Staff" }, all.Select(g => g.Name).Order());
        var maths = current.Single(g => g.Name == "Maths");
        Assert.Equal((t.Key + "G-1", t.Key + "maths", t.School, t.Type, false), (maths.SystemId, maths.Reference, maths.OrganisationId, maths.GroupTypeId, maths.Archived));
        Assert.True(all.Single(g => g.Name == "Old").Archived);
        // Exporting from t.School leaves out Staff, whereas exporting from t.Id also returned the
        // groups under t.School, so descendants are included.
        Assert.Equal(new[] { "Maths", "Old" }, (await _groups.GetGroupsForBulkExport(t.School, true)).Select(g => g.Name).Order());
    }

    [Fact]
    public async Task RemoveMembers_ReturnsTheCountAndLeavesOtherGroupsAlone()
    {
        var t = await _backend.NewTenant();
        var maths = await _backend.CreateGroup(t, "Maths", "maths");
        var art = await _backend.CreateGroup(t, "Art", "art");
        foreach (var user in new[] { t.Ada, t.Alan })
        {
            await _backend.AddMember(t, maths.GroupId, user);
            await _backend.AddMember(t, art.GroupId, user);
        }

        // The group is named by reference and the user by the Key-prefixed "ada"; the result is
        // the number of memberships removed, 0 for an unknown group.
        Assert.Equal(0, await _groups.RemoveUserFromGroupByUserId3(t.Key + "unknown", t.Key + "ada", t.Tid));
        Assert.Equal(1, await _groups.RemoveUserFromGroupByUserId3(t.Key + "art", t.Key + "ada", t.Tid));
        // Only Ada left Art, so Alan remains its sole member.
        Assert.Equal(new[] { t.Alan }, (await _groups.GetGroupById(art.GroupId)).Users.Select(u => u.UserId));

        Assert.Equal(0, await _groups.RemoveAllUsersFromGroup(t.Key + "unknown", t.Tid));
        // Both members of Maths are removed, giving 2, while Art keeps Alan from the earlier
        // removal, hence the single member checked next.
        Assert.Equal(2, await _groups.RemoveAllUsersFromGroup(t.Key + "maths", t.Tid));
        Assert.Empty((await _groups.GetGroupById(maths.GroupId)).Users);
        Assert.Single((await _groups.GetGroupById(art.GroupId)).Users);
    }
}
