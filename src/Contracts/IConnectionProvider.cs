using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;
/// <summary>
/// Every operation has an async and a synchronous form.
/// </summary>
public interface IConnectionProvider
{
    /// <summary>
    /// The connection comes back already open, so calling Open on it again throws.
    /// </summary>
    SqlConnection GetOpenConnection();
    Task<SqlConnection> GetOpenConnectionAsync();
    /// <summary>
    /// The new() constraint lets each result be built as a fresh T; scalar methods lack it, so T
    /// there may be a primitive.
    /// </summary>
    Task<T> ExecuteQueryAsync<T>(string query, SqlParameter[] parameters = null) where T : new();
    T ExecuteQuery<T>(string query, SqlParameter[] parameters = null) where T : new();
    /// <summary>
    /// Only this method takes a timeout, so no other call can override the command timeout.
    /// </summary>
    Task<List<T>> ExecuteListQueryAsync<T>(string query, SqlParameter[] parameters = null, int? timeout = null) where T : new();
    Task<T> ExecuteScalarAsync<T>(string query, SqlParameter[] parameters = null);
    T ExecuteScalar<T>(string query, SqlParameter[] parameters = null);
    /// <summary>
    /// parameters defaults to null for statements that take no parameters.
    /// </summary>
    Task ExecuteNonQueryAsync(string query, SqlParameter[] parameters = null);
    Task ExecuteNonQueryStoredProcedureAsync(string query, SqlParameter[] parameters = null);
    void ExecuteNonQueryStoredProcedure(string query, SqlParameter[] parameters = null);
    Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, SqlParameter[] parameters = null);
    T ExecuteScalarStoredProcedure<T>(string storedProcedure, SqlParameter[] parameters = null);
    Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, SqlParameter[] parameters = null) where T : new();
    List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, SqlParameter[] parameters = null) where T : new();
    Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, SqlParameter[] parameters = null);
    List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, SqlParameter[] parameters = null);
    Task<List<T>> ExecuteListScalarQueryAsync<T>(string storedProcedure, SqlParameter[] parameters = null);
    List<T> ExecuteListScalarQuery<T>(string storedProcedure, SqlParameter[] parameters = null);
}
