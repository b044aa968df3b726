namespace Administration.Data.Models.DTO;

public class GroupRecord
{
    public Guid GroupId { get; set; }
    public string Name { get; set; }
    public Guid GroupTypeId { get; set; }
    public string SystemId { get; set; }
    public string Reference { get; set; }
    public Guid OrganisationId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool Archived { get; set; }
}
