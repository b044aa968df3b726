/*
 * Declares a class, not an interface, that has no members.
 */
using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;

public class ISqlAuthenticationProvider
{
}
