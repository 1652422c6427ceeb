using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IxviTra.Adapter.BizComponent.Base
{
    /// <summary>What the adapter host calls on a business component.</summary>
    public interface IBizComponent
    {
        /// <summary>Handles one message; "" means success, anything else is the failure.</summary>
        string DoProcess(string m, string msgType);
    }

    public abstract class BaseBizComponent
    {
        private Database healthCare;

        /// <summary>The database of the "HealthCare" connection.</summary>
        protected Database HealthCarectx
        {
            get { return healthCare ?? (healthCare = new DatabaseProviderFactory().Create("HealthCare")); }
        }

        public abstract string DoProcess(string m, string msgType);
    }
}
