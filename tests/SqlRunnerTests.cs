/*
 * Runs the built sqlrunner program once per engine flag. Each run creates and fills a table with a
 * non-query, then reads it back with a query. The SQL Server case goes through the sqlserver stub,
 * which runs on SQLite. Other tests check that SQL errors and provider errors reach standard error
 * with exit code 1.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace tests
{
    public class SqlRunnerTests
    {
        /// <summary>
        /// Each call gives a new SQLite file in its own temporary folder, so no run sees another's
        /// table.
        /// </summary>
        static string TemporaryDatabase() => "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.db");

        static void CreateInsertQuery(string connectionString, params string[] engine)
        {
            // The expected output "2" is the count of the two inserted rows.
            var created = Programs.Run("sqlrunner", "DROP TABLE IF EXISTS sqlrunner_test; CREATE TABLE sqlrunner_test (id INT, name VARCHAR(10)); INSERT INTO sqlrunner_test VALUES (1, 'a'), (2, NULL);", new[] { connectionString, "--non-query" }.Concat(engine).ToArray());
            Assert.Equal(("2", "", 0), created);
            var queried = Programs.Run("sqlrunner", "SELECT * FROM sqlrunner_test ORDER BY id", new[] { connectionString, "--query" }.Concat(engine).ToArray());
            // The row whose name was inserted as NULL must come back as JSON null.
            Assert.Equal(("[{\"id\":1,\"name\":\"a\"},{\"id\":2,\"name\":null}]", "", 0), queried);
        }

        /// <summary>
        /// The pg and mysql cases need servers on localhost with these credentials; only the sqlite
        /// case has a null connection string, which is replaced by a temporary database.
        /// </summary>
        [Theory]
        [InlineData("--sqlite", null)]
        [InlineData("--pg", "Host=localhost;Username=postgres;Password=postgres;Database=postgres")]
        [InlineData("--mysql", "Server=localhost;User ID=sqlrunner;Password=sqlrunner;Database=sqlrunner")]
        public void RunsNonQueryThenQuery(string engine, string connectionString)
        {
            CreateInsertQuery(connectionString ?? TemporaryDatabase(), engine);
        }

        [Fact]
        public void RunsOnSqlServerByDefault()
        {
            var port = Programs.FreePort();
            // No engine flag is passed, so sqlrunner uses its SQL Server default against the stub.
            using (var server = Programs.Start("sqlserver", port.ToString(), TemporaryDatabase()))
            {
                try
                {
                    // The stub prints its Listening line after it starts listening, so reading it
                    // first keeps sqlrunner from connecting too early.
                    server.StandardOutput.ReadLine();
                    // Encrypt=false matches the stub's PRELOGIN reply that encryption is not
                    // supported.
                    CreateInsertQuery($"Server=127.0.0.1,{port};User ID=sa;Password=x;Encrypt=false");
                }
                finally
                {
                    // The stub accepts connections in an endless loop, so it is killed even when
                    // an assertion fails.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void ReportsBadSqlOnStandardError()
        {
            // The misspelled keyword makes SQLite report a syntax error.
            var (output, error, exitCode) = Programs.Run("sqlrunner", "SELEC 1", TemporaryDatabase(), "--query", "--sqlite");
            Assert.Equal("", output);
            Assert.Contains("syntax error", error);
            Assert.Equal(1, exitCode);
        }

        // No Oracle server can be had here: a refused connection shows that the flag reaches the
        // Oracle provider.
        [Fact]
        public void ReachesOracleProvider()
        {
            // FreePort returns a port with nothing listening on it, so the Oracle provider's
            // connection is refused and it reports an ORA- error.
            var (output, error, exitCode) = Programs.Run("sqlrunner", "SELECT 1 FROM DUAL", $"User Id=test;Password=test;Data Source=localhost:{Programs.FreePort()}/test", "--query", "--oracle");
            Assert.Equal("", output);
            Assert.StartsWith("ORA-", error);
            Assert.Equal(1, exitCode);
        }
    }
}
