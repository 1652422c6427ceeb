/*
 * Fetches records for the incoming message from a web service and replaces the matching rows of
 * dbo.zhuyuan_medical_order with them. Handler builds a request body from m, wraps it in a header
 * for the operation getInHospPresc and the configured cert, sends both, and logs request and reply
 * under ID through Scanctx before it checks the reply status. A failed status becomes an exception
 * carrying the service's message. Otherwise the delete and one insert per returnContent element
 * all run in a single new transaction. Two private helpers count non-'D' visits for a chart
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
    public class ADT_A01B02_Handler : ADTHandler
    {
        /// <summary>
        /// m feeds both the request body and the delete key, while ID is used only as the key of
        /// the saved log entry.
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
            // A missing "cert" key yields null, which is passed straight to GetMsgHead.
            string cert = ConfigurationManager.AppSettings["cert"];

            messageBody = xmlUtil.GetMsgBody(m);

            sendMsg = xmlUtil.GetMsgHead("getInHospPresc", cert);
            reply = ws.TestInterface(sendMsg, messageBody);

            // The exchange is saved before the status check, so failed replies are logged too.
            MessageHelper.SaveSendMsg(Scanctx, ID, "ADT^A01[B02]", sendMsg, messageBody, reply);

            // isSuccess fills retCode and retMsg by reference, and only retMsg reaches the
            // exception.
            if (!xmlUtil.isSuccess(reply, ref retCode, ref retMsg))
            {
                throw new Exception(retMsg);
            }

            XmlNode root = xmlUtil.GetContentRootNode(reply);
            // An XPath starting with "//" searches the whole reply document from its root, not
            // only below root, at any nesting depth.
            XmlNodeList lst = root.SelectNodes("//returnContents//returnContent");
            // An empty result skips the delete as well, so existing rows stay in place.
            if (lst.Count > 0)
            {
                // RequiresNew keeps this work out of any ambient transaction, and if an exception
                // occurs before Complete, disposing the scope rolls back the delete and every
                // insert.
                using (TransactionScope thisTransaction = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    string delSql = "delete from dbo.zhuyuan_medical_order where id=@id";
                    System.Data.Common.DbCommand delCmd = SqlDataAccess.DBGetSqlStringCommand(ctx, delSql);
                    ctx.AddInParameter(delCmd, "id", DbType.String, m);
                    SqlDataAccess.DBExecuteNonQuery(ctx, delCmd);

                    string sql = @"insert into dbo.zhuyuan_medical_order(id,medical_order_id,fee_date,yfdm,yfmc,cflx,cfje,cfdzs,yjts,kdksdm,kdys) VALUES(
@id,@medical_order_id,@fee_date,@yfdm,@yfmc,@cflx,@cfje,@cfdzs,@yjts,@kdksdm,@kdys );";


                    System.Data.Common.DbCommand cmd;
                    foreach (XmlElement e in lst)
                    {
                        // A fresh command is built per element because parameters are added to it
                        // on each pass.
                        cmd = SqlDataAccess.DBGetSqlStringCommand(ctx, sql);
                        // A missing child element makes SelectSingleNode return null and InnerText
                        // throw, which rolls back the whole batch.
                        ctx.AddInParameter(cmd, "id", DbType.String, e.SelectSingleNode("id").InnerText);
                        ctx.AddInParameter(cmd, "medical_order_id", DbType.String, e.SelectSingleNode("medical_order_id").InnerText);
                        ctx.AddInParameter(cmd, "fee_date", DbType.DateTime, e.SelectSingleNode("fee_date").InnerText);
                        ctx.AddInParameter(cmd, "yfdm", DbType.String, e.SelectSingleNode("yfdm").InnerText);
                        ctx.AddInParameter(cmd, "yfmc", DbType.String, e.SelectSingleNode("yfmc").InnerText);
                        ctx.AddInParameter(cmd, "cflx", DbType.String, e.SelectSingleNode("cflx").InnerText);
                        ctx.AddInParameter(cmd, "cfje", DbType.String, e.SelectSingleNode("cfje").InnerText);
                        ctx.AddInParameter(cmd, "cfdzs", DbType.String, e.SelectSingleNode("cfdzs").InnerText);
                        ctx.AddInParameter(cmd, "yjts", DbType.String, e.SelectSingleNode("yjts").InnerText);
                        ctx.AddInParameter(cmd, "kdksdm", DbType.String, e.SelectSingleNode("kdksdm").InnerText);
                        ctx.AddInParameter(cmd, "kdys", DbType.String, e.SelectSingleNode("kdys").InnerText);

                        SqlDataAccess.DBExecuteNonQuery(ctx, cmd);
                    }
                    thisTransaction.Complete();
                }


            }
        } //end function



        /// <summary>
        /// Counts OutPatient rows joined to VisitRecord on VisitNo for the given chart number,
        /// excluding VisitStatus 'D'.
        /// </summary>
        private int GetOutNumByChartNo(string chartNo)
        {
            string outpatientSql = @"select count(1)	 
                                             from HealthCare.dbo.OutPatient a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  AND b.ChartNo= @ChartNo  
                                             AND a.VisitStatus<>'D'  ";

            System.Data.Common.DbCommand vSumCmd = SqlDataAccess.GetSqlStringCommand(ctx, outpatientSql);

            SqlDataAccess.AddInParameter(ctx, vSumCmd, "ChartNo", DbType.AnsiString, chartNo);


            // The scalar is turned into trimmed text and parsed, for example a count of 3 gives
            // "3" and then 3, and a non-numeric value throws FormatException.
            return int.Parse(StrHelepr.Obj2StrTrim(SqlDataAccess.ExecuteScalar(ctx, vSumCmd)));

        }


        /// <summary>
        /// Same count as GetOutNumByChartNo, but over HealthCare.dbo.Emergency instead of
        /// OutPatient.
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
