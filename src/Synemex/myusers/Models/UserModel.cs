namespace synemex.myusers.Models;

public class UserModel
{
}
