/*
 * Runs the ADT handlers returned by ADTHandler.GetHandler against the HealthCare and HL7_Platform
 * databases, then checks table rows and log rows after each call. Handle creates a new GUID as the
 * message ID for every call, so each exchange can be found in HL7_SendMsgLog afterwards. Discharge
 * clears the stored stay and its scan tasks before it runs ADT^A02[B01], so each discharge test
 * starts with no rows for that visit number. The class is in the "adapter" collection, so xUnit
 * does not run it in parallel with the other classes in that collection, which use the same
 * database.
 */
using System;
using System.IO;
using IxviTra.Adapter.BizComponent.ADT;
using Xunit;

namespace IxviTra.Adapter.Tests
{
    /// <summary>The HIS web-service handlers, against MariaDB and the stand-in's data file.</summary>
    [Collection("adapter")]
    public class HisHandlerTests
    {
        private static long Rows(string table, string column, string key)
        {
            return Db.Count("SELECT COUNT(*) FROM HealthCare." + table + " WHERE " + column + "=@p0", key);
        }

        private static long ScanTasks(string key)
        {
            return Db.Count("SELECT COUNT(*) FROM HL7_Platform.HL7_Scan WHERE VisitNo=@p0", key);
        }

        /// <summary>
        /// Returns the generated ID, so a caller can find the log row for this exact call. The
        /// handler's own result is not used.
        /// </summary>
        private static string Handle(string type, string key)
        {
            string id = Guid.NewGuid().ToString();
            ADTHandler.GetHandler(type).Handler(key, id);
            return id;
        }

        private static void Discharge(string key)
        {
            // Removing the stored stay and the queued scan tasks first means the counts checked
            // afterwards come only from this discharge call.
            Db.Exec("DELETE FROM HealthCare.zhuyuan_original WHERE patient_zyh=@p0", key);
            Db.Exec("DELETE FROM HL7_Platform.HL7_Scan WHERE VisitNo=@p0", key);
            Handle("ADT^A02[B01]", key);
        }

        [Theory]
        [InlineData("ADT^A01[B01]", "ZY1002", "zhuyuan_original", "patient_zyh", 1)]
        [InlineData("ADT^A01[B02]", "ZY1001", "zhuyuan_medical_order", "id", 2)]
        [InlineData("ADT^A01[B03]", "ZY1001", "original_data_zhuyuan", "patient_zyh", 2)]
        [InlineData("ADT^A01[B04]", "ZY1001", "patient_trans", "patient_zyh", 1)]
        [InlineData("ADT^A04[B01]", "MZ2001", "menzhen_medical_order", "id", 2)]
        [InlineData("ADT^A04[B02]", "MZ2001", "original_data_menzhen", "mz_id", 2)]
        [InlineData("ADT^A04[B03]", "MZ2001", "v_zhencha", "VISITNO", 1)]
        public void RepliedRowsReplaceThePatientsRowsAndTheExchangeIsLogged(string type, string key, string table, string column, int replied)
        {
            // The patient's rows are deleted, and then the type is handled twice. After the second
            // call, the count must equal the number of replied rows (for example, 2 medical orders
            // for ZY1001, not 4), which proves a call replaces the rows and does not append to
            // them. Only the second call's ID is looked up in the log.
            Db.Exec("DELETE FROM HealthCare." + table + " WHERE " + column + "=@p0", key);
            Handle(type, key);
            string id = Handle(type, key);
            Assert.Equal(replied, Rows(table, column, key));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HL7_Platform.HL7_SendMsgLog WHERE MsgID=@p0 AND MsgType=@p1 AND ReplyMsg LIKE '%returnContent%'", id, type));
        }

        [Fact]
        public void DischargeStoresTheStayAndQueuesThreeScanTasks()
        {
            Discharge("ZY1001");
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.zhuyuan_original WHERE patient_zyh='ZY1001' AND CY_DATE='2024-12-05 10:00:00'"));
            // COUNT(DISTINCT TaskType) over the three follow-up types equals 3 only if each of
            // B02, B03 and B04 was queued for this visit.
            Assert.Equal(3, Db.Count("SELECT COUNT(DISTINCT TaskType) FROM HL7_Platform.HL7_Scan WHERE VisitNo='ZY1001' AND TaskType IN ('ADT^A01[B02]','ADT^A01[B03]','ADT^A01[B04]')"));
        }

        [Fact]
        public void RepeatedDischargeUpdatesTheStayAndAddsNoSecondSetOfTasks()
        {
            Discharge("ZY1001");
            // The stored name is overwritten so the second discharge can be seen to restore it.
            // The scan-task count staying at 3 shows that the repeat queues nothing new.
            Db.Exec("UPDATE HealthCare.zhuyuan_original SET patient_name='old' WHERE patient_zyh='ZY1001'");
            Handle("ADT^A02[B01]", "ZY1001");
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.zhuyuan_original WHERE patient_zyh='ZY1001' AND patient_name='张三'"));
            Assert.Equal(3, ScanTasks("ZY1001"));
        }

        [Fact]
        public void DischargeOutsideTheWindowStoresNothing()
        {
            // ZY1003's discharge falls outside the accepted window, so this call must write
            // neither the stay nor any scan task.
            Discharge("ZY1003");
            Assert.Equal(0, Rows("zhuyuan_original", "patient_zyh", "ZY1003"));
            Assert.Equal(0, ScanTasks("ZY1003"));
        }

        [Fact]
        public void FailedReplyThrowsItsMessageAfterLoggingAndLeavesTheRows()
        {
            // A row is placed under the empty key, so the test can show that the failed reply
            // throws its message, still writes the log entry for the ID, and leaves that row in
            // place.
            Db.Exec("DELETE FROM HealthCare.zhuyuan_medical_order WHERE id=''");
            Db.Exec("INSERT INTO HealthCare.zhuyuan_medical_order(id, medical_order_id) VALUES('', 'KEPT')");
            string id = Guid.NewGuid().ToString();
            Exception ex = Assert.Throws<Exception>(() => ADTHandler.GetHandler("ADT^A01[B02]").Handler("", id));
            Assert.Equal("The key is empty.", ex.Message);
            Assert.Equal(1, Rows("zhuyuan_medical_order", "id", ""));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HL7_Platform.HL7_SendMsgLog WHERE MsgID=@p0", id));
        }

        [Fact]
        public void RowWhoseDateCannotBeStoredRollsTheWholeReplaceBack()
        {
            // The row placed under ZY9999 must still hold its KEPT marker after the throw. This
            // means the delete and the inserts of the replace are rolled back together.
            Db.Exec("DELETE FROM HealthCare.zhuyuan_medical_order WHERE id='ZY9999'");
            Db.Exec("INSERT INTO HealthCare.zhuyuan_medical_order(id, medical_order_id) VALUES('ZY9999', 'KEPT')");
            Assert.ThrowsAny<Exception>(() => Handle("ADT^A01[B02]", "ZY9999"));
            Assert.Equal(1, Rows("zhuyuan_medical_order", "id", "ZY9999"));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM HealthCare.zhuyuan_medical_order WHERE id='ZY9999' AND medical_order_id='KEPT'"));
        }

        [Fact]
        public void UnlistedTypeThrowsNotSupportedAndIsLogged()
        {
            Assert.Throws<NotSupportedException>(() => ADTHandler.GetHandler("ADT^A77"));
            // The error log is read from the Log folder under the application base directory. Its
            // file name is built from today's date in yyyyMMdd form.
            string log = Path.Combine(AppContext.BaseDirectory, "Log", "Error_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Contains("NotSupportedException: ADT^A77", File.ReadAllText(log));
        }
    }
}
