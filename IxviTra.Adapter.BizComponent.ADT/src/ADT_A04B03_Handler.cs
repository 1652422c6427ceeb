/*
 * Calls the "getRegisterDetail" web service for one visit number and saves the exchange to
 * Scanctx. It then replaces that visit's rows in v_zhencha with the fee items returned. A failed
 * reply throws with its detail message and changes nothing. An empty reply leaves old rows in
 * place. Every inserted row takes its VISITNO from the request key. The next refresh for the same
 * key therefore deletes exactly the rows written here. GetDiagNo and GetBedNo are lookups that
 * return their input when unmapped.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Xml;
using IL.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Transactions;

namespace IxviTra.Adapter.BizComponent.ADT
{
    /// <summary>
    /// Handles the "ADT^A04[B03]" event type chosen in ADTHandler.GetHandler.
    /// </summary>
    public class ADT_A04B03_Handler : ADTHandler
    {

        public override void Handler(string m,string ID)
        {

            string response=string.Empty;
            string head=string.Empty;
            string body=string.Empty;
            string message = string.Empty;
            string detailMsg = string.Empty;
            
            WebService ws = new WebService();
            OperateXmlUtil xmlUtil = new OperateXmlUtil();
            string cert = ConfigurationManager.AppSettings["cert"];
            // The incoming key is both the request body and the VISITNO used for the delete and
            // every insert.
            string id = m;
            body = xmlUtil.GetMsgBody(id);//数据
            head = xmlUtil.GetMsgHead("getRegisterDetail", cert);//head
            response = ws.TestInterface(head, body);
            // The exchange is written before isSuccess is checked, so failures are recorded as
            // well.
            MessageHelper.SaveSendMsg(this.Scanctx, ID, "ADT^A04[B03]", head, body, response);

            if (!xmlUtil.isSuccess(response, ref message, ref detailMsg))
            {
                throw new Exception(detailMsg);
            }

            XmlNode returnStr = xmlUtil.GetContentRootNode(response);
            XmlNodeList NodeList = returnStr.SelectNodes("//returnContents//returnContent"); //获取XML文档里面的内容

            // No returnContent nodes means no delete, so the last cached rows for this visit
            // remain.
            if (NodeList.Count > 0)
            {
              
                    //缓存结果至记录集中
                    using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                    {
                        // RequiresNew keeps this work in its own transaction, apart from any
                        // ambient one. If any insert throws, Complete is never called and the
                        // delete is undone too.
                        string sql = @"delete from dbo.v_zhencha where VISITNO=@VISITNO";
                        DbCommand cmd0 = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                        ctx.AddInParameter(cmd0, "VISITNO", DbType.String, id);
                        SqlDataAccess.DBExecuteNonQuery(this.ctx, cmd0);
                        sql = @"insert into dbo.v_zhencha(VISITNO,fee_date,unit_id,unit_name,doct_code,doct_name,item_id,item_name,item_quantity,fee,fee_kind) VALUES(
@VISITNO,@fee_date,@unit_id,@unit_name,@doct_code,@doct_name,@item_id,@item_name,@item_quantity,@fee,@fee_kind)";
                        foreach (XmlElement node in NodeList)
                        {
                            DbCommand cmd = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                            // VISITNO comes from the request key, not from the XML, so all rows
                            // share the key the delete used.
                            ctx.AddInParameter(cmd, "VISITNO", DbType.String, id);
                            // fee_date is handed over as raw element text. A returnContent missing
                            // any listed child makes SelectSingleNode return null and ends the
                            // loop with an exception.
                            ctx.AddInParameter(cmd, "fee_date", DbType.DateTime, node.SelectSingleNode("fee_date").InnerText);
                            ctx.AddInParameter(cmd, "unit_id", DbType.String, node.SelectSingleNode("unit_id").InnerText);
                            ctx.AddInParameter(cmd, "unit_name", DbType.String, node.SelectSingleNode("unit_name").InnerText);
                            ctx.AddInParameter(cmd, "doct_code", DbType.String, node.SelectSingleNode("doct_code").InnerText);
                            ctx.AddInParameter(cmd, "doct_name", DbType.String, node.SelectSingleNode("doct_name").InnerText);
                            ctx.AddInParameter(cmd, "item_id", DbType.String, node.SelectSingleNode("item_id").InnerText);
                            ctx.AddInParameter(cmd, "item_name", DbType.String, node.SelectSingleNode("item_name").InnerText);
                            ctx.AddInParameter(cmd, "item_quantity", DbType.String, node.SelectSingleNode("item_quantity").InnerText);
                            // fee and item_quantity are stored as strings exactly as the service
                            // sent them.
                            ctx.AddInParameter(cmd, "fee", DbType.String, node.SelectSingleNode("fee").InnerText);
                            ctx.AddInParameter(cmd, "fee_kind", DbType.String, node.SelectSingleNode("fee_kind").InnerText);
                        
                            SqlDataAccess.DBExecuteNonQuery(this.ctx, cmd);
                        }
                        scope.Complete();
                    }
                
            }
        }


        /// <summary>
        /// 获取诊断编码
        /// </summary>
        /// <param name="icdCode"></param>
        /// <returns></returns>
        public string GetDiagNo(string icdCode)
        {
            // Returns DiagNo for the ICD code, or the code itself when nothing non-blank is found.
            // On a database error it logs and returns an empty string.
            try
            {
                string sql = "SELECT DiagNo FROM HealthCare.dbo.Diag WHERE IcdCode=@IcdCode";
                DbCommand cmd = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                ctx.AddInParameter(cmd, "IcdCode", DbType.String, icdCode);
                var obj = SqlDataAccess.DBExecuteScalar(this.ctx, cmd);
                string ret = obj.Obj2StrTrim();
                if (string.IsNullOrWhiteSpace(ret))
                {
                    ret = icdCode;
                }
                return ret;
            }
            catch (Exception ex)
            {
                LogHelper.LogError(string.Format("获取DiagNo错误:{0}  {1}\r\n{2}", icdCode, ex.Message, ex.StackTrace), LogCatagories.Database);
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取bedNo
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="roombed"></param>
        /// <returns></returns>
        public string GetBedNo(Database ctx,string roombed)
        {
            // Takes the first BedNo for this RoomBed on the Database passed in, not necessarily
            // ctx.
            string sql = "SELECT Top 1 BedNo FROM HealthCare.dbo.Bed WHERE RoomBed=@RoomBed";
            DbCommand cmd = SqlDataAccess.DBGetSqlStringCommand(ctx, sql);
            ctx.AddInParameter(cmd, "RoomBed", DbType.String, roombed);
            string retValue = SqlDataAccess.DBExecuteScalar(ctx, cmd).Obj2StrTrim();
            // Falling back to roombed means callers get a value even without a Bed row; for
            // example, "0301" unmatched returns "0301".
            if (string.IsNullOrWhiteSpace(retValue))
            {
                retValue = roombed;
            }
            return retValue;
        }

    }
}
