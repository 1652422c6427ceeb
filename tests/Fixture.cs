/*
 * Shared xUnit setup for the adapter tests. The "adapter" collection fixture starts one
 * StandInServer for every test in that collection and disposes it after them. Db runs raw SQL
 * through the HealthCare connection string to seed tables and count rows. Parallel tests are off
 * for the whole assembly, so tests that share the server and tables run one at a time.
 */
using System;
using System.Configuration;
using MySqlConnector;
using ServiceStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxviTra.Adapter.Tests
{
    /// <summary>Starts the HTTP stand-in at the address that the settings name.</summary>
    public sealed class StandInFixture : IDisposable
    {
        private readonly StandInServer server = new StandInServer(new Uri(ConfigurationManager.AppSettings["HisUrl"]).GetLeftPart(UriPartial.Authority) + "/");

        public void Dispose()
        {
            server.Dispose();
        }
    }

    [CollectionDefinition("adapter")]
    public class AdapterCollection : ICollectionFixture<StandInFixture>
    {
    }

    /// <summary>Reads and seeds the tables through the HealthCare login; names are database-qualified.</summary>
    public static class Db
    {
        public static long Count(string sql, params object[] values)
        {
            // Convert.ToInt64 accepts whatever numeric type the first cell comes back as. A null
            // result gives 0, while DBNull throws.
            return Convert.ToInt64(Run(sql, values, c => c.ExecuteScalar()));
        }

        public static void Exec(string sql, params object[] values)
        {
            Run(sql, values, c => c.ExecuteNonQuery());
        }

        private static object Run(string sql, object[] values, Func<MySqlCommand, object> run)
        {
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["HealthCare"].ConnectionString))
            using (MySqlCommand command = new MySqlCommand(sql, connection))
            {
                // Values bind by position as @p0, @p1 and so on, so the SQL must use those names.
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return run(command);
            }
        }
    }
}
