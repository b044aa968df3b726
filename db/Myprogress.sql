-- The myprogress store: the groups that MyprogressUserDataService writes.
CREATE TABLE [dbo].[Groups] (
    [GroupId] uniqueidentifier NOT NULL PRIMARY KEY,
    [OrganisationId] uniqueidentifier NOT NULL,
    [TenantId] nvarchar(450) NULL,
    [Name] nvarchar(200) NULL
)
GO
