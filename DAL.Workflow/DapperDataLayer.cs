/*
 * Wraps Dapper so that each call opens its own SQL Server connection from the given string, runs
 * one statement with its parameters, and closes the connection again.
 */
using Dapper;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace DALTATO.Dapper
{
    /// <summary>
    /// Runs one statement on its own connection to the given database.
    /// </summary>
    public static class DapperDataLayer
    {
        public static IEnumerable<T> Query<T>(string connectionString, string sql, object param)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                // ToList reads every row before the using block closes the connection.
                return connection.Query<T>(sql, param).ToList();
            }
        }

        public static int Execute(string connectionString, string sql, object param = null)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                // Returns the number of rows the statement affected.
                return connection.Execute(sql, param);
            }
        }
    }
}
