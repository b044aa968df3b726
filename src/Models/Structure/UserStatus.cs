namespace Administration.Data.Models.Structure;

public class UserStatus
{
}
