/*
 * Declares bulk import and export: validating records read from a stream, importing lists,
 * generating a template and exporting data as bytes, plus helpers resolving groups, roles and
 * statuses. Generic methods are bound to IImportRecord so one contract serves several record
 * types.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Microsoft.AspNetCore.Http;

namespace Administration.Data.Contracts;
public interface IImportExportService
{
    /// <summary>
    /// The new() constraint lets the implementation create T instances, so record types need a
    /// public parameterless constructor.
    /// </summary>
    Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId) where T : IImportRecord, new();

    Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string authToken) where T : IImportRecord;

    Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId) where T : IImportRecord, new();

    Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, bool includeArchived) where T : IImportRecord, new();

    Task<Dictionary<Group, Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string organisationId);
    Task<Guid> GetUserStatusIdByName(string name, string organisationId);
    Task<ImportReturnResult> ImportIntegrationOrganisations(List<GroupRecord> groupIntegrationModels, string tenantId, string authToken, string defaultLocalizationKey);
    /// <summary>
    /// Returns no value, so its outcome reaches the caller only through the two dictionaries and
    /// the validation result passed in.
    /// </summary>
    Task SetExistingUser<T>(UserRecord userRecord, Dictionary<string, User> existingUsers, Dictionary<string, User> invalidUsers, ValidationResult<T> validationResult) where T : IImportRecord;
    Task<List<Role>> GetRolesFromReferences(List<string> references, string organisationId);
    Task<Dictionary<string, Group>> GetGroupsByReferences(List<string> references);
}
