/*
 * Runs one SQL command read from standard input against a database and prints the result to
 * standard output. The first argument is the connection string. A second argument of "--query"
 * prints the rows as a JSON array. Any other second argument prints the affected-row count. A
 * third argument picks Oracle, MySQL, PostgreSQL or SQLite, and anything else uses SQL Server. Any
 * failure prints only the exception message to standard error and exits with status 1.
 */
using System;
using System.Text;
using System.Data.Common;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using MySqlConnector;
using Npgsql;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace sqlrunner
{
    class Program
    {
        /// <summary>
        /// Consumes the reader forward to the end and writes one JSON object per row, keyed by
        /// column name in column order, so a query with no rows yields "[]".
        /// </summary>
        public static string ToJson(DbDataReader rdr)
        {
            var sw = new System.IO.StringWriter();

            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.WriteStartArray();
                while (rdr.Read())
                {
                    writer.WriteStartObject();
                    var n = rdr.FieldCount;
                    for (int i = 0; i < n; i++)
                    {
                        writer.WritePropertyName(rdr.GetName(i));
                        // DBNull is turned into a real null so the column is written as JSON null.
                        writer.WriteValue(rdr[i] == DBNull.Value ? null : rdr[i]);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                return sw.ToString();
            }
        }

        /// <summary>
        /// Opens the connection itself, while the caller keeps ownership and disposes both objects
        /// afterwards.
        /// </summary>
        public static void Execute(DbConnection connection, DbCommand command, bool isQuery)
        {
            try
            {
                connection.Open();
                if (isQuery)
                    using (var rdr = command.ExecuteReader())
                        Console.Write(ToJson(rdr));
                else
                    Console.Write(command.ExecuteNonQuery());
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.Exit(1);
            }
        }

        static void Main(string[] args)
        {
            // UTF-8 output keeps non-ASCII text in the JSON intact.
            Console.OutputEncoding = Encoding.UTF8;
            // The whole input, up to end of stream, becomes one command text.
            var sql = Console.In.ReadToEnd();
            // Oracle binds parameters by name here. The fallback SQL Server command uses a timeout
            // of 0, so it has no time limit.
            if (args.Length == 3 && args[2] == "--oracle")
                using (var connection = new OracleConnection(args[0]))
                using (var command = new OracleCommand(sql, connection) { BindByName = true })
                    Execute(connection, command, args[1] == "--query");
            else if (args.Length == 3 && args[2] == "--mysql")
                using (var connection = new MySqlConnection(args[0]))
                using (var command = new MySqlCommand(sql, connection))
                    Execute(connection, command, args[1] == "--query");
            else if (args.Length == 3 && args[2] == "--pg")
                using (var connection = new NpgsqlConnection(args[0]))
                using (var command = new NpgsqlCommand(sql, connection))
                    Execute(connection, command, args[1] == "--query");
            else if (args.Length == 3 && args[2] == "--sqlite")
                using (var connection = new SqliteConnection(args[0]))
                using (var command = new SqliteCommand(sql, connection))
                    Execute(connection, command, args[1] == "--query");
            else
                using (var connection = new SqlConnection(args[0]))
                using (var command = new SqlCommand(sql, connection) { CommandTimeout = 0 })
                    Execute(connection, command, args[1] == "--query");
        }
    }
}
