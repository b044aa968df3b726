namespace Synemex.Tenant.Core.Models;

public class LocalizationModel
{
}
