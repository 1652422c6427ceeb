// Does the adapter host's part and no more: makes the real classes and calls what the host calls.
using System;
using System.IO;
using IxviTra.Adapter.BizComponent.ADT;
using IxviTra.Adapter.BizComponent.MFN;
using IxviTra.Adapter.ReceiveToScanModel;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Two arguments mean one keyed message: an MFN file or an ADT key. Five mean one page
            // of an ADT task. Any other count prints the usage and exits with 2.
            if (args.Length != 2 && args.Length != 5)
            {
                Console.WriteLine("usage: MFN-type message-file | ADT-type key | ADT-type begin-date end-date page size");
                return 2;
            }
            try
            {
                string type = args[0];
                // Any type starting with MFN takes this branch even with five arguments, and then
                // args[2] to args[4] are ignored. DoProcess reports failure in its return text, so
                // an empty quoted result means success.
                if (type.StartsWith("MFN"))
                {
                    Console.WriteLine("DoProcess returned: \"" + new BizComponent_MFN().DoProcess(File.ReadAllText(args[1]), type) + "\"");
                }
                else if (args.Length == 2)
                {
                    // A fresh GUID serves as the message ID that links this exchange in the send
                    // log.
                    ADTHandler.GetHandler(type).Handler(args[1], Guid.NewGuid().ToString());
                    Console.WriteLine("Handled " + type + " for " + args[1]);
                }
                else
                {
                    // The begin date, end date, page and page size go into Parameter1, Parameter2,
                    // Parameter3 and Reserve3, the fields that TaskMessage assigns to them.
                    TaskMessage task = new TaskMessage { TaskID = Guid.NewGuid().ToString(), TaskType = type, Parameter1 = args[1], Parameter2 = args[2], Parameter3 = args[3], Reserve3 = args[4] };
                    ADTHandler.GetHandler(type).Handler(task);
                    Console.WriteLine("Handled " + type + " task " + task.TaskID);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Handler failures arrive here as exceptions, such as a HIS reply whose code is
                // not 1, an HTTP error status or a database error. Each gives exit code 1.
                Console.WriteLine("Failed: " + ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }
    }
}
