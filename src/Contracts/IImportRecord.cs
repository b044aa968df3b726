/*
 * Lets import records expose organisation and group references, null by default.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Administration.Data.Contracts;
public interface IImportRecord
{
    /// <summary>
    /// Default members are callable only through an IImportRecord-typed reference.
    /// </summary>
    string GetOrganisationReference() => null;
    string GetGroupReference() => null;
}
