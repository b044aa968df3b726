namespace Administration.Data.Models;

public class TranslatedProperty
{
}
