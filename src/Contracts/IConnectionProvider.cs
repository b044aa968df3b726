/*
 * Declares a SQL Server access layer: opening connections, and typed helpers that run text queries
 * or stored procedures, each offered in blocking and awaited forms with matching shapes.
 */
using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;
public interface IConnectionProvider
{
    SqlConnection GetOpenConnection();
    Task<SqlConnection> GetOpenConnectionAsync();
    /// <summary>
    /// The new() constraint lets an implementation construct T itself, so T needs a public
    /// parameterless constructor; params lets callers pass zero or more parameters.
    /// </summary>
    Task<T> ExecuteQueryAsync<T>(string query, params SqlParameter[] parameters) where T : new();
    T ExecuteQuery<T>(string query, params SqlParameter[] parameters) where T : new();
    /// <summary>
    /// Unlike its siblings, the parameters here are an optional array defaulting to null rather
    /// than params, so callers pass an array or omit it; timeout is an optional nullable int.
    /// </summary>
    Task<List<T>> ExecuteListQueryAsync<T>(string query, SqlParameter[] parameters = null, int? timeout = null) where T : new();
    Task<T> ExecuteScalarAsync<T>(string query, params SqlParameter[] parameters);
    T ExecuteScalar<T>(string query, params SqlParameter[] parameters);
    /// <summary>
    /// parameters may be left out for statements that take no parameters.
    /// </summary>
    Task ExecuteNonQueryAsync(string query, params SqlParameter[] parameters);
    Task ExecuteNonQueryStoredProcedureAsync(string query, params SqlParameter[] parameters);
    void ExecuteNonQueryStoredProcedure(string query, params SqlParameter[] parameters);
    Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);
    T ExecuteScalarStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters);
    Task<List<T>> ExecuteListQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters) where T : new();
    List<T> ExecuteListQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters) where T : new();
    /// <summary>
    /// The scalar list variants carry no new() constraint, so T may be a primitive or any type
    /// without a parameterless constructor.
    /// </summary>
    Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);
    List<T> ExecuteListScalarQueryStoredProcedure<T>(string storedProcedure, params SqlParameter[] parameters);
    Task<List<T>> ExecuteListScalarQueryAsync<T>(string storedProcedure, params SqlParameter[] parameters);
    List<T> ExecuteListScalarQuery<T>(string storedProcedure, params SqlParameter[] parameters);
}
