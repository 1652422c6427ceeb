// Stand-in for Enterprise Library's DatabaseProviderFactory: reads a named connection string from the
// config file and hands on to the ADO.NET factory that its providerName names.
using System.Configuration;
using System.Data.Common;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class DatabaseProviderFactory
    {
        static DatabaseProviderFactory()
        {
            DbProviderFactories.RegisterFactory("MySqlConnector", MySqlConnectorFactory.Instance);
        }

        public Database Create(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
                throw new ConfigurationErrorsException("No connection string named " + name);
            return new Database(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
        }

        /// <summary>The database that the appSetting "DefaultDatabase" names.</summary>
        public Database CreateDefault()
        {
            return Create(ConfigurationManager.AppSettings["DefaultDatabase"]);
        }
    }
}
