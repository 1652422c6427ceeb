/*
 * Calls the "getTransInfo" web service for one inpatient number and records the request and
 * response in Scanctx. It then replaces the rows cached in patient_trans for that number. A failed
 * reply throws with the service's detail message and leaves the cache unchanged. An empty reply
 * also leaves the cache unchanged. The two private helpers count non-'D' outpatient and emergency
 * visits for a chart number by joining their visit tables to VisitRecord.
 */
using IL.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Transactions;
namespace IxviTra.Adapter.BizComponent.ADT
{
    /// <summary>
    /// 获取住院患者转科信息
    /// </summary>
    public class ADT_A01B04_Handler : ADTHandler
    {

        /// <summary>
        /// 获取住院患者转科信息并缓存
        /// </summary>
        /// <param name="m"></param>
        public override void Handler(string m,string ID)
        {
            string response = string.Empty;
            string head = string.Empty;
            string body = string.Empty;
            string message= string.Empty;
            string detailMsg = string.Empty;
          
            WebService ws = new WebService();
            OperateXmlUtil xmlUtil = new OperateXmlUtil();
            string cert = ConfigurationManager.AppSettings["cert"];
            
            // m serves as both the request key and the key of the delete below, so the cache is
            // refreshed per inpatient number.
            body = xmlUtil.GetMsgBody(m);//请求消息体
            head = xmlUtil.GetMsgHead("getTransInfo", cert);//请求的headMsg
            response = ws.TestInterface(head, body);
            // The exchange is saved before the success check, so failed calls are recorded too.
            MessageHelper.SaveSendMsg(this.Scanctx, ID, "ADT^A01[B04]", head, body, response);

            // isSuccess fills message and detailMsg by reference. Only detailMsg is carried in the
            // exception.
            if (!xmlUtil.isSuccess(response, ref message, ref detailMsg))
            {
                throw new Exception(detailMsg);
            }


            XmlNode returnStr = xmlUtil.GetContentRootNode(response);
            XmlNodeList NodeList = returnStr.SelectNodes("//returnContents//returnContent"); //选择XML树下所有"//returnContents//returnContent"元素节点 XmlNodeList 表示节点的有序集合。此类只支持集合中的迭代。不支持对集合中节点的添加、插入或移除操作

            // When the reply has no returnContent nodes, nothing is deleted, so earlier cached
            // rows for m stay in place.
            if (NodeList.Count > 0)
            {
                //缓存结果至记录集中
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    // Inside the RequiresNew scope, the delete and all inserts commit together
                    // only when Complete runs. An exception from a missing element or a bad value
                    // rolls back the delete as well.
                    string sql = @"delete from dbo.patient_trans where patient_zyh=@patient_zyh";
                    var cmd0 = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                    this.ctx.AddInParameter(cmd0, "patient_zyh", DbType.String, m);
                    SqlDataAccess.DBExecuteNonQuery(this.ctx, cmd0);
                    sql = @"insert into dbo.patient_trans(patient_zyh,patient_id,TRANS_DATE,TRANS_UNIT,TRANS_BQ,TRANS_BED,zk_UNIT,zk_BQ,zk_BED) Values(@patient_zyh,@patient_id,@TRANS_DATE,@TRANS_UNIT,@TRANS_BQ,@TRANS_BED,@zk_UNIT,@zk_BQ,@zk_BED)";
                    foreach (XmlElement node in NodeList)
                    {
                        DbCommand cmd = SqlDataAccess.DBGetSqlStringCommand(this.ctx, sql);
                        // The inserted key comes from each element's patient_zyh text, while the
                        // delete above used m.
                        ctx.AddInParameter(cmd, "patient_zyh", DbType.String, node.SelectSingleNode("patient_zyh").InnerText);
                        ctx.AddInParameter(cmd, "patient_id", DbType.String, node.SelectSingleNode("patient_id").InnerText);
                        // TRANS_DATE is passed as the raw element text under DbType.DateTime.
                        ctx.AddInParameter(cmd, "TRANS_DATE", DbType.DateTime, node.SelectSingleNode("TRANS_DATE").InnerText);
                        ctx.AddInParameter(cmd, "TRANS_UNIT", DbType.String, node.SelectSingleNode("TRANS_UNIT").InnerText);
                        ctx.AddInParameter(cmd, "TRANS_BQ", DbType.String, node.SelectSingleNode("TRANS_BQ").InnerText);
                        ctx.AddInParameter(cmd, "TRANS_BED", DbType.String, node.SelectSingleNode("TRANS_BED").InnerText);
                        ctx.AddInParameter(cmd, "zk_UNIT", DbType.String, node.SelectSingleNode("zk_UNIT").InnerText);
                        ctx.AddInParameter(cmd, "zk_BQ", DbType.String, node.SelectSingleNode("zk_BQ").InnerText);
                        ctx.AddInParameter(cmd, "zk_BED", DbType.String, node.SelectSingleNode("zk_BED").InnerText);

                        SqlDataAccess.DBExecuteNonQuery(this.ctx, cmd);
                    }
                    scope.Complete();
                }

            }
        }

        /// <summary>
        /// 根据病人ID查询门诊就诊次数
        /// </summary>
        /// <param name="chartNo"></param>
        /// <returns></returns>
        private int GetOutNumByChartNo(string chartNo)
        {
            // Counts OutPatient visits linked through VisitRecord to this chart number, excluding
            // VisitStatus 'D'.
            string getSql = @"select count(1)	 
                                             from HealthCare.dbo.OutPatient a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  AND b.ChartNo= @ChartNo  
                                             AND a.VisitStatus<>'D'  ";
            DbCommand getCmd = SqlDataAccess.GetSqlStringCommand(this.ctx, getSql);
            SqlDataAccess.AddInParameter(ctx, getCmd, "ChartNo", DbType.AnsiString, chartNo);
            return int.Parse(SqlDataAccess.ExecuteScalar(this.ctx, getCmd).Obj2StrTrim());
        }

        /// <summary>
        /// 根据病人ID查询急诊就诊次数
        /// </summary>
        /// <param name="chartNo"></param>
        /// <returns></returns>
        private int GetEmgNumByChartNo(string chartNo)
        {
            // Does the same count as the outpatient helper, but for Emergency visits.
            string getSql = @"select count(1) from HealthCare.dbo.Emergency a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  
                                             AND b.ChartNo= @ChartNo   AND a.VisitStatus<>'D'  ";
            DbCommand getCmd = SqlDataAccess.GetSqlStringCommand(this.ctx, getSql);

            SqlDataAccess.AddInParameter(ctx, getCmd, "ChartNo", DbType.AnsiString, chartNo);
            return int.Parse(SqlDataAccess.ExecuteScalar(this.ctx, getCmd).Obj2StrTrim());
        }

    }
}
