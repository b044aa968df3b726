namespace Administration.Data.Utility;

public class ValidationResult<T>
{
}
