namespace Administration.Data.Models.Structure;

public class Group
{
    public Guid GroupId { get; set; }
    public Guid TenantId { get; set; }
    public Guid OrganisationId { get; set; }
    public Guid GroupTypeId { get; set; }
    public string Name { get; set; }
    public string SystemId { get; set; }
    public string Reference { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool Archived { get; set; }
    public List<User> Users { get; set; }
}
