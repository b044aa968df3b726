namespace Administration.Data.Models.DTO;

public class UserRecord
{
}
