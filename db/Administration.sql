-- The primary database: the tables, views, table type and stored procedures that the group SQL reads.
-- A tenant is its top-level organisation: its OrganisationId is the TenantId of everything under it.
CREATE TABLE [dbo].[Organisations] (
    [OrganisationId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantId] uniqueidentifier NOT NULL,
    [SystemId] nvarchar(450) NULL,
    [Reference] nvarchar(450) NULL,
    [OrganisationHierarchy] hierarchyid NOT NULL
)
GO
CREATE TABLE [dbo].[Users] (
    [UserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Email] nvarchar(256) NULL,
    [ExternalIdentifier] nvarchar(450) NULL
)
GO
CREATE TABLE [dbo].[UserProperties] (
    [UserId] uniqueidentifier NOT NULL PRIMARY KEY,
    [FirstName] nvarchar(200) NULL,
    [LastName] nvarchar(200) NULL
)
GO
CREATE TABLE [dbo].[GroupTypes] (
    [GroupTypeId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NOT NULL
)
GO
CREATE TABLE [dbo].[Groups] (
    [GroupId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantId] uniqueidentifier NOT NULL,
    [OrganisationId] uniqueidentifier NOT NULL,
    [GroupTypeId] uniqueidentifier NOT NULL,
    [SystemId] nvarchar(450) NULL,
    [Reference] nvarchar(450) NULL,
    [Archived] bit NOT NULL,
    [OrganisationHierarchy] hierarchyid NOT NULL
)
GO
CREATE TABLE [dbo].[GroupProperties] (
    [GroupId] uniqueidentifier NOT NULL PRIMARY KEY,
    [Name] nvarchar(200) NOT NULL,
    [StartDate] datetime2 NULL,
    [EndDate] datetime2 NULL
)
GO
CREATE TABLE [dbo].[GroupUsers] (
    [GroupId] uniqueidentifier NOT NULL,
    [UserId] uniqueidentifier NOT NULL,
    [TenantId] uniqueidentifier NOT NULL,
    [RoleId] uniqueidentifier NOT NULL,
    [DateCreated] datetime2 NOT NULL,
    PRIMARY KEY ([GroupId], [UserId])
)
GO
CREATE TYPE [dbo].[StringList] AS TABLE (
    [String] nvarchar(450) NULL
)
GO
CREATE VIEW [dbo].[vw_Group_Get] AS
SELECT g.[GroupId], g.[TenantId], g.[OrganisationId], g.[GroupTypeId], gp.[Name], g.[SystemId], g.[Reference],
    gp.[StartDate], gp.[EndDate], g.[Archived],
    JSON_QUERY((
        SELECT u.[UserId], up.[FirstName], up.[LastName], u.[Email]
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [dbo].[Users] u ON u.[UserId] = gu.[UserId]
        INNER JOIN [dbo].[UserProperties] up ON up.[UserId] = gu.[UserId]
        WHERE gu.[GroupId] = g.[GroupId]
        FOR JSON PATH
    )) AS [Users]
FROM [dbo].[Groups] g
INNER JOIN [dbo].[GroupProperties] gp ON gp.[GroupId] = g.[GroupId]
GO
CREATE VIEW [dbo].[GroupsListing] AS
SELECT g.[GroupId], g.[TenantId], g.[OrganisationId], g.[SystemId], g.[Reference], gp.[Name],
    gt.[Name] AS [GroupTypeName], gp.[StartDate], gp.[EndDate]
FROM [dbo].[Groups] g
INNER JOIN [dbo].[GroupProperties] gp ON gp.[GroupId] = g.[GroupId]
INNER JOIN [dbo].[GroupTypes] gt ON gt.[GroupTypeId] = g.[GroupTypeId]
GO
CREATE VIEW [dbo].[vw_GroupRecord_Get] AS
SELECT g.[GroupId], gp.[Name], g.[GroupTypeId], g.[SystemId], g.[Reference], g.[OrganisationId],
    gp.[StartDate], gp.[EndDate], g.[Archived], g.[OrganisationHierarchy]
FROM [dbo].[Groups] g
INNER JOIN [dbo].[GroupProperties] gp ON gp.[GroupId] = g.[GroupId]
GO
-- @group: the group as JSON with camelCase names. Returns the new GroupId.
CREATE PROCEDURE [dbo].[sp_GroupCreate]
    @group nvarchar(max)
AS
BEGIN
    DECLARE @groupId uniqueidentifier = NEWID();
    INSERT INTO [dbo].[Groups] ([GroupId], [TenantId], [OrganisationId], [GroupTypeId], [SystemId], [Reference], [Archived], [OrganisationHierarchy])
    SELECT @groupId, o.[TenantId], o.[OrganisationId], JSON_VALUE(@group, '$.groupTypeId'), JSON_VALUE(@group, '$.systemId'),
        JSON_VALUE(@group, '$.reference'), CAST(JSON_VALUE(@group, '$.archived') AS bit), o.[OrganisationHierarchy]
    FROM [dbo].[Organisations] o
    WHERE o.[OrganisationId] = JSON_VALUE(@group, '$.organisationId');
    INSERT INTO [dbo].[GroupProperties] ([GroupId], [Name], [StartDate], [EndDate])
    VALUES (@groupId, JSON_VALUE(@group, '$.name'), JSON_VALUE(@group, '$.startDate'), JSON_VALUE(@group, '$.endDate'));
    SELECT @groupId AS [GroupId];
END
GO
CREATE PROCEDURE [dbo].[sp_GroupUpdate]
    @groupId uniqueidentifier,
    @group nvarchar(max)
AS
BEGIN
    UPDATE [dbo].[Groups]
    SET [OrganisationId] = o.[OrganisationId], [OrganisationHierarchy] = o.[OrganisationHierarchy],
        [GroupTypeId] = JSON_VALUE(@group, '$.groupTypeId'), [SystemId] = JSON_VALUE(@group, '$.systemId'),
        [Reference] = JSON_VALUE(@group, '$.reference'), [Archived] = CAST(JSON_VALUE(@group, '$.archived') AS bit)
    FROM [dbo].[Organisations] o
    WHERE [GroupId] = @groupId AND o.[OrganisationId] = JSON_VALUE(@group, '$.organisationId');
    UPDATE [dbo].[GroupProperties]
    SET [Name] = JSON_VALUE(@group, '$.name'), [StartDate] = JSON_VALUE(@group, '$.startDate'), [EndDate] = JSON_VALUE(@group, '$.endDate')
    WHERE [GroupId] = @groupId;
END
GO
CREATE PROCEDURE [dbo].[sp_GroupDelete]
    @groupId uniqueidentifier
AS
BEGIN
    DELETE FROM [dbo].[GroupUsers] WHERE [GroupId] = @groupId;
    DELETE FROM [dbo].[GroupProperties] WHERE [GroupId] = @groupId;
    DELETE FROM [dbo].[Groups] WHERE [GroupId] = @groupId;
END
GO
