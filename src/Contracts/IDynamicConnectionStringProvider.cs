/*
 * Declares obtaining a connection string, both synchronously and asynchronously.
 */
using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;
public interface IDynamicConnectionStringProvider
{
    string GetConnectionString();
    Task<string> GetConnectionStringAsync();
}
