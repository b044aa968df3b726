/*
 * Declares asynchronous lookups of custom properties for an organisation id, returning separate
 * lists for user, organisation and group type properties.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;
public interface ICustomPropertyService
{
    Task<List<UserCustomProperty>> GetUserCustomProperties(Guid orgId);
    Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId);
    Task<List<UserCustomProperty>> GetUserCustomPropertiesAndDescendants(Guid orgId);
    Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId);
}
