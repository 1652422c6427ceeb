/*
 * Runs one master-file message through a processor picked by its message type, with every '^' in
 * the type turned into '_', on the HealthCarectx database. It returns an empty string on success
 * and error text on any failure.
 */
using System;
using System.Transactions;
using IL.Common;
using IxviTra.Adapter.BizComponent.Base;
using IxviTra.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IxviTra.Adapter.BizComponent.MFN
{
    public class BizComponent_MFN : BaseBizComponent, IBizComponent
    {
        protected Database ctx
        {
            get { return HealthCarectx; }
        }

        protected Database healthCarectx
        {
            get { return HealthCarectx; }
        }

        public override string DoProcess(string m, string msgType)
        {
            try
            {
                // For example, "MFN^Z2B" becomes "MFN_Z2B", the form that the switch in
                // GetProcessor matches.
                MFNBase processor = MFNBase.GetProcessor(msgType.Replace('^', '_'), ctx);
                processor.Process(m, msgType);
                return string.Empty;
            }
            catch (Exception ex)
            {
                // The text is the exception message, plus the inner exception's message when there
                // is one.
                if (ex.InnerException == null)
                    return ex.Message;
                else
                    return ex.Message + " InnerException:" + ex.InnerException.Message;
            }
        }

    }
}
