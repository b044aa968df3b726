namespace Administration.Data.Models.DTO;

public class UserCustomProperty
{
}
