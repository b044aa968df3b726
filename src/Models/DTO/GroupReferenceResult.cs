using Administration.Data.Models.Structure;

namespace Administration.Data.Models.DTO;

public class GroupReferenceResult
{
    public string GroupReference { get; set; }
    public Group GroupData { get; set; }
}
