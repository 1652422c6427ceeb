/*
 * Calls the "getOutPresc" web service for one record id and saves the exchange to Scanctx. It then
 * replaces the rows in menzhen_medical_order that carry that id with the rows returned. A reply
 * that reports failure throws with its detail message before any database change. An empty reply
 * changes nothing. GetDiagNo and GetBedNo are standalone lookups on HealthCare tables. Each
 * returns its input unchanged when no mapping is found.
 */
using IL.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Linq;
using System.Transactions;

namespace IxviTra.Adapter.BizComponent.ADT
{
    /// <summary>
    /// 门诊处方登记HandlerADT_A04B01
    /// </summary>
    public class ADT_A04B01_Handler : ADTHandler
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
            // The incoming key is both the request body and the id that selects which cached rows
            // are deleted.
            string id = m;
            body = xmlUtil.GetMsgBody(id);
            head = xmlUtil.GetMsgHead("getOutPresc", cert);
            response = ws.TestInterface(head, body);
            // Saved before the success check, so failed exchanges are also recorded under ID.
            MessageHelper.SaveSendMsg(this.Scanctx, ID, "ADT^A04[B01]", head, body, response);

            if (!xmlUtil.isSuccess(response, ref message, ref detailMsg))
            {
                throw new Exception(detailMsg);
            }

            XmlNode returnStr = xmlUtil.GetContentRootNode(response);
            XmlNodeList NodeList = returnStr.SelectNodes("//returnContents//returnContent");
            // An empty result skips the transaction entirely, so previously cached rows for this
            // id survive.
            if (NodeList.Count > 0)
            {
           
                    //缓存结果至记录集中
                    using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                    {
                        // The delete and the inserts run in a new transaction. Both take effect
                        // only if every node inserts without error and Complete is reached.
                        string sql = @"delete from dbo.menzhen_medical_order where id=@id";
                        DbCommand cmd0 = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                        ctx.AddInParameter(cmd0, "id", DbType.String, id);
                        SqlDataAccess.DBExecuteNonQuery(this.ctx, cmd0);
                        sql =@"INSERT INTO dbo.menzhen_medical_order
(id,medical_order_id,fee_date,yfdm,yfmc,cflx,cfje,sycfbz,yjts,kdksdm,kdys) 
VALUES(@id,@medical_order_id,@fee_date,@yfdm,@yfmc,@cflx,@cfje,@sycfbz,@yjts,@kdksdm,@kdys)";
                        foreach (XmlElement node in NodeList)
                        {
                            DbCommand cmd = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                            // The inserted id comes from each element's own id text, while the
                            // delete used the request key.
                            ctx.AddInParameter(cmd, "id", DbType.String, node.SelectSingleNode("id").InnerText);
                            ctx.AddInParameter(cmd, "medical_order_id", DbType.String, node.SelectSingleNode("medical_order_id").InnerText);
                            // fee_date and the other fields are passed as raw element text. A
                            // missing child element makes SelectSingleNode return null, and the
                            // loop fails.
                            ctx.AddInParameter(cmd, "fee_date", DbType.DateTime, node.SelectSingleNode("fee_date").InnerText);
                            ctx.AddInParameter(cmd, "yfdm", DbType.String, node.SelectSingleNode("yfdm").InnerText);
                            ctx.AddInParameter(cmd, "yfmc", DbType.String, node.SelectSingleNode("yfmc").InnerText);
                            ctx.AddInParameter(cmd, "cflx", DbType.String, node.SelectSingleNode("cflx").InnerText);
                            ctx.AddInParameter(cmd, "cfje", DbType.String, node.SelectSingleNode("cfje").InnerText);
                            ctx.AddInParameter(cmd, "sycfbz", DbType.String, node.SelectSingleNode("sycfbz").InnerText);
                            ctx.AddInParameter(cmd, "yjts", DbType.String, node.SelectSingleNode("yjts").InnerText);
                            ctx.AddInParameter(cmd, "kdksdm", DbType.String, node.SelectSingleNode("kdksdm").InnerText);
                            ctx.AddInParameter(cmd, "kdys", DbType.String, node.SelectSingleNode("kdys").InnerText);
                        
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
            // Maps an ICD code to DiagNo and returns the input code when no row or only a blank
            // value is found. A database error is logged and returns an empty string instead, so
            // blank means failure.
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
            // Returns the first BedNo for the room-bed text, trimmed. Unmatched or blank results
            // return the input, so "0301" with no Bed row comes back as "0301".
            string sql = "SELECT Top 1 BedNo FROM HealthCare.dbo.Bed WHERE RoomBed=@RoomBed";
            DbCommand cmd = SqlDataAccess.DBGetSqlStringCommand(ctx, sql);
            ctx.AddInParameter(cmd, "RoomBed", DbType.String, roombed);
            string retValue = SqlDataAccess.DBExecuteScalar(ctx, cmd).Obj2StrTrim();
            if (string.IsNullOrWhiteSpace(retValue))
            {
                retValue = roombed;
            }
            return retValue;
        }

    }
}
