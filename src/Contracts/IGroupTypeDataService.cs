/*
 * Declares reads of group types: per organisation, all group types, and single lookups by
 * reference or id scoped to an organisation.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IGroupTypeDataService
{
    Task<List<GroupType>> GetGroupTypes(Guid organisationId);
    Task<List<GroupType>> GetAllGroupTypes();
    Task<List<GroupType>> GetAllGroupTypesNonHierarchichal();
    Task<GroupType> GetGroupTypeByReferenceAndOrg(string reference, Guid organisationId);
    Task<GroupType>GetGroupTypeByIdAndOrg(Guid id, Guid organisationId);
}
