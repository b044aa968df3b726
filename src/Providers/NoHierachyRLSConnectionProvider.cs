namespace Administration.Data.Providers;

/// <summary>
/// A ConnectionProvider on the connection string of the login whose row-level security is not
/// narrowed to the caller's organisation hierarchy.
/// </summary>
public class NoHierachyRLSConnectionProvider : ConnectionProvider
{
    public NoHierachyRLSConnectionProvider(string connectionString) : base(connectionString)
    {
    }
}
