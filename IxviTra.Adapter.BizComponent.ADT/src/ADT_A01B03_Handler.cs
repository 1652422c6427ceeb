/*
 * Fetches detail records for the incoming message from a web service and replaces the matching
 * rows of dbo.original_data_zhuyuan with them. Handler builds a request body from m, adds a header
 * for the operation getInHospCostDetail with the configured cert, sends it, and saves request,
 * body and reply under ID with the type "ADT^A01[B03]" before it checks the reply status. A failed
 * status is raised as an exception with the service's message. Otherwise one delete keyed by m and
 * one insert per returnContent element run inside a single new transaction, so all of it is stored
 * or none of it. Two private helpers count non-'D' outpatient and emergency visits for a chart
 * number.
 */
using System;
using System.Data;
using System.Linq;
using IL.Common;
using System.Transactions;
using System.Configuration;
using System.Xml;

namespace IxviTra.Adapter.BizComponent.ADT
{
    public class ADT_A01B03_Handler : ADTHandler
    {
        /// <summary>
        /// m is the source of the request body and is also the patient_zyh value whose rows are
        /// deleted, while ID only keys the saved log entry.
        /// </summary>
        public override void Handler(string m, string ID)
        
        {
            string sendMsg = string.Empty;
            string reply = string.Empty;
            string messageBody = string.Empty;
            string retCode = string.Empty;
            string retMsg = string.Empty;
            WebService ws = new WebService();
            OperateXmlUtil xmlUtil = new OperateXmlUtil();
            // A missing "cert" setting gives null, which is handed on to GetMsgHead unchanged.
            string cert = ConfigurationManager.AppSettings["cert"];

            messageBody = xmlUtil.GetMsgBody(m);

            sendMsg = xmlUtil.GetMsgHead("getInHospCostDetail", cert);
            reply = ws.TestInterface(sendMsg, messageBody);

            // Saving happens before the success check, so the exchange is kept even when the
            // service reports failure.
            MessageHelper.SaveSendMsg(Scanctx, ID, "ADT^A01[B03]", sendMsg, messageBody, reply);

            // retCode is filled but unused here, and only retMsg is carried into the thrown
            // exception.
            if (!xmlUtil.isSuccess(reply, ref retCode, ref retMsg))
            {
                throw new Exception(retMsg);
            }

            XmlNode root = xmlUtil.GetContentRootNode(reply);
            // Because the path begins with "//", it matches returnContent elements anywhere in the
            // reply document beneath any returnContents element.
            XmlNodeList lst = root.SelectNodes("//returnContents//returnContent");
            // With zero matches nothing is deleted, so earlier rows for m remain.
            if (lst.Count > 0)
            {
                // RequiresNew opens a transaction separate from any caller's, and without reaching
                // Complete, disposal rolls back both the delete and all inserts.
                using (TransactionScope thisTransaction = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    // Clearing old rows first, inside the same transaction, makes a repeated call
                    // replace data instead of duplicating it.
                    string delSql = "delete from dbo.original_data_zhuyuan where patient_zyh=@patient_zyh";
                    System.Data.Common.DbCommand delCmd = SqlDataAccess.DBGetSqlStringCommand(ctx, delSql);
                    ctx.AddInParameter(delCmd, "patient_zyh", DbType.String, m);
                    SqlDataAccess.DBExecuteNonQuery(ctx, delCmd);

                    string sql = @"insert into dbo.original_data_zhuyuan(patient_zyh,patient_id,fee_date,order_unit_id,order_doctor_id,exec_unit_id,exec_doctor_id,patient_unit_id,bed_doctor_id,bq_id,bed_id,fee_type_id,fee_type_name,item_id,item_name,item_quantity,price,fee) VALUES(
@patient_zyh,@patient_id,@fee_date,@order_unit_id,@order_doctor_id,@exec_unit_id,@exec_doctor_id,@patient_unit_id,@bed_doctor_id,@bq_id,@bed_id,@fee_type_id,@fee_type_name,@item_id,@item_name,@item_quantity,@price,@fee);";


                    System.Data.Common.DbCommand cmd;
                    foreach (XmlElement e in lst)
                    {
                        // Each element gets its own command because parameters accumulate on a
                        // command.
                        cmd = SqlDataAccess.DBGetSqlStringCommand(ctx, sql);
                        // The patient_zyh column is filled from the element's mz_id child, not
                        // from a patient_zyh child.
                        ctx.AddInParameter(cmd, "patient_zyh", DbType.String, e.SelectSingleNode("mz_id").InnerText);
                        // Any absent child element makes SelectSingleNode return null and
                        // InnerText throw, which aborts and rolls back the batch.
                        ctx.AddInParameter(cmd, "patient_id", DbType.String, e.SelectSingleNode("patient_id").InnerText);
                        // fee_date is sent as text with DbType.DateTime, while the amount columns
                        // below go as strings.
                        ctx.AddInParameter(cmd, "fee_date", DbType.DateTime, e.SelectSingleNode("fee_date").InnerText);
                        ctx.AddInParameter(cmd, "order_unit_id", DbType.String, e.SelectSingleNode("order_unit_id").InnerText);
                        ctx.AddInParameter(cmd, "order_doctor_id", DbType.String, e.SelectSingleNode("order_doctor_id").InnerText);
                        ctx.AddInParameter(cmd, "exec_unit_id", DbType.String, e.SelectSingleNode("exec_unit_id").InnerText);
                        ctx.AddInParameter(cmd, "exec_doctor_id", DbType.String, e.SelectSingleNode("exec_doctor_id").InnerText);
                        ctx.AddInParameter(cmd, "patient_unit_id", DbType.String, e.SelectSingleNode("patient_unit_id").InnerText);
                        ctx.AddInParameter(cmd, "bed_doctor_id", DbType.String, e.SelectSingleNode("bed_doctor_id").InnerText);
                        ctx.AddInParameter(cmd, "bq_id", DbType.String, e.SelectSingleNode("bq_id").InnerText);
                        ctx.AddInParameter(cmd, "bed_id", DbType.String, e.SelectSingleNode("bed_id").InnerText);
                        ctx.AddInParameter(cmd, "fee_type_id", DbType.String, e.SelectSingleNode("fee_type_id").InnerText);
                        ctx.AddInParameter(cmd, "fee_type_name", DbType.String, e.SelectSingleNode("fee_type_name").InnerText);
                        ctx.AddInParameter(cmd, "item_id", DbType.String, e.SelectSingleNode("item_id").InnerText);
                        ctx.AddInParameter(cmd, "item_name", DbType.String, e.SelectSingleNode("item_name").InnerText);
                        ctx.AddInParameter(cmd, "item_quantity", DbType.String, e.SelectSingleNode("item_quantity").InnerText);
                        ctx.AddInParameter(cmd, "price", DbType.String, e.SelectSingleNode("price").InnerText);
                        ctx.AddInParameter(cmd, "fee", DbType.String, e.SelectSingleNode("fee").InnerText);
                        SqlDataAccess.DBExecuteNonQuery(ctx, cmd);
                    }

                    thisTransaction.Complete();
                }


            }
        } //end function



        /// <summary>
        /// Counts OutPatient rows joined to VisitRecord by VisitNo for the chart number, leaving
        /// out VisitStatus 'D'.
        /// </summary>
        private int GetOutNumByChartNo(string chartNo)
        {
            string outpatientSql = @"select count(1)	 
                                             from HealthCare.dbo.OutPatient a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  AND b.ChartNo= @ChartNo  
                                             AND a.VisitStatus<>'D'  ";

            System.Data.Common.DbCommand vSumCmd = SqlDataAccess.GetSqlStringCommand(ctx, outpatientSql);

            SqlDataAccess.AddInParameter(ctx, vSumCmd, "ChartNo", DbType.AnsiString, chartNo);


            // The scalar result becomes trimmed text and is parsed, for example 2 gives "2" and
            // then 2, and non-numeric text raises FormatException.
            return int.Parse(StrHelepr.Obj2StrTrim(SqlDataAccess.ExecuteScalar(ctx, vSumCmd)));

        }


        /// <summary>
        /// Same as GetOutNumByChartNo but counts rows in HealthCare.dbo.Emergency.
        /// </summary>
        private int GetEmgNumByChartNo(string chartNo)
        {
            string outpatientSql = @"select count(1) from HealthCare.dbo.Emergency a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  
                                             AND b.ChartNo= @ChartNo   AND a.VisitStatus<>'D'  ";

            System.Data.Common.DbCommand vSumCmd = SqlDataAccess.GetSqlStringCommand(ctx, outpatientSql);

            SqlDataAccess.AddInParameter(ctx, vSumCmd, "ChartNo", DbType.AnsiString, chartNo);
            return int.Parse(StrHelepr.Obj2StrTrim(SqlDataAccess.ExecuteScalar(ctx, vSumCmd)));

        }




    }
}
