namespace synemex.myusers.Models;

public class GroupModel
{
    public Guid GroupId { get; set; }
    public string GroupId1 { get; set; }
    public string GroupName { get; set; }
    public string GroupType { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public Guid ParentId { get; set; }
    public string ParentReference { get; set; }
    public string SubgroupType { get; set; }
}
