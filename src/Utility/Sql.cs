using System.Data;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Utility;

public static class Sql
{
    /// <summary>
    /// A table-valued parameter of the dbo.StringList type, one row per value in its String column.
    /// </summary>
    public static SqlParameter StringListParameter(string name, List<string> values)
    {
        var table = new DataTable();
        table.Columns.Add("String", typeof(string));
        foreach (var value in values)
        {
            table.Rows.Add(value);
        }
        return new SqlParameter(name, SqlDbType.Structured) { TypeName = "dbo.StringList", Value = table };
    }
}
