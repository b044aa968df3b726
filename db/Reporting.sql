-- The reporting store: the groups that ReportingDataService writes.
CREATE TABLE [dbo].[Groups] (
    [GroupId] uniqueidentifier NOT NULL PRIMARY KEY,
    [TenantId] nvarchar(450) NULL,
    [OrganisationId] uniqueidentifier NOT NULL,
    [Name] nvarchar(200) NULL,
    [Reference] nvarchar(450) NULL,
    [Archived] bit NOT NULL
)
GO
