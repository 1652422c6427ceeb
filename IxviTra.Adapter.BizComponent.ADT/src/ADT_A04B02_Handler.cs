/*
 * Handles an outpatient billing message. It calls the web service operation "getOutCostDetail" for
 * the given mzh, stores the exchange and throws on a failed reply. When the reply holds
 * returnContent elements, it replaces that visit's rows in dbo.original_data_menzhen: a delete
 * followed by one insert per element, inside a single RequiresNew transaction. GetDiagNo and
 * GetBedNo are lookup helpers that fall back to their input when no row matches.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Data;
using System.Data.Common;
using System.Transactions;
using System.Xml;
using IL.Common;
using System.Configuration;

namespace IxviTra.Adapter.BizComponent.ADT
{
     /// <summary>
    /// 门诊计费
    /// </summary>
    public class ADT_A04B02_Handler : ADTHandler
    {
        public override void Handler(string m, string ID)
        {
            string returnInfo = string.Empty, messageBody = string.Empty, requestMsg = string.Empty, code = string.Empty, retMsg = string.Empty;
            WebService ws = new WebService();
            OperateXmlUtil opa = new OperateXmlUtil();
            string tempCert = ConfigurationManager.AppSettings["cert"];
            string mzh = m;

            messageBody = opa.GetMsgBody(mzh);
            requestMsg = opa.GetMsgHead("getOutCostDetail", tempCert);
            returnInfo = ws.TestInterface(requestMsg, messageBody);
            IL.Common.MessageHelper.SaveSendMsg(Scanctx, ID, "ADT^A04[B02]", requestMsg, messageBody, returnInfo);
            // A failed reply throws with the service's retMsg after the exchange has already been
            // saved.
            if (!opa.isSuccess(returnInfo, ref code, ref retMsg))
            {
                throw new Exception(retMsg);
            }

            XmlNode xmlNode = opa.GetContentRootNode(returnInfo);

            XmlNodeList xl = xmlNode.SelectNodes("//returnContents//returnContent");
            // An empty result returns before the delete, so rows stored earlier for this mzh are
            // kept.
            if (!(xl.Count > 0))
                return;
            
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {

                #region  写入数据库


                // The delete is keyed by the incoming mzh, while each inserted row takes mz_id
                // from its own element. Delete and inserts commit together, or both roll back.
                string strDB = "delete from dbo.original_data_menzhen where mz_id=@mz_id";
                DbCommand dbc = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);

                ctx.AddInParameter(dbc, "mz_id", DbType.String, mzh);
                SqlDataAccess.DBExecuteNonQuery(ctx, dbc);

                strDB = @"insert into dbo.original_data_menzhen(mz_id,patient_id,fee_date,order_unit_id,order_doctor_id,exec_unit_id,exec_doctor_id,fee_type_id,fee_type_name,item_id,item_name,item_quantity,price,fee) VALUES(
@mz_id,@patient_id,@fee_date,@order_unit_id,@order_doctor_id,@exec_unit_id,@exec_doctor_id,@fee_type_id,@fee_type_name,@item_id,@item_name,@item_quantity,@price,@fee);";

                foreach (XmlElement xn in xl)
                {
                    // dbc is rebuilt for every element so each insert carries only its own
                    // parameters; a missing child element throws and undoes the delete as well.
                    dbc = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);

                    ctx.AddInParameter(dbc, "mz_id", DbType.String, xn.SelectSingleNode("mz_id").InnerText);
                    ctx.AddInParameter(dbc, "patient_id", DbType.String, xn.SelectSingleNode("patient_id").InnerText);
                    ctx.AddInParameter(dbc, "fee_date", DbType.DateTime, xn.SelectSingleNode("fee_date").InnerText);
                    ctx.AddInParameter(dbc, "order_unit_id", DbType.String, xn.SelectSingleNode("order_unit_id").InnerText);
                    ctx.AddInParameter(dbc, "order_doctor_id", DbType.String, xn.SelectSingleNode("order_doctor_id").InnerText);
                    ctx.AddInParameter(dbc, "exec_unit_id", DbType.String, xn.SelectSingleNode("exec_unit_id").InnerText);
                    ctx.AddInParameter(dbc, "exec_doctor_id", DbType.String, xn.SelectSingleNode("exec_doctor_id").InnerText);
                    ctx.AddInParameter(dbc, "fee_type_id", DbType.String, xn.SelectSingleNode("fee_type_id").InnerText);
                    ctx.AddInParameter(dbc, "fee_type_name", DbType.String, xn.SelectSingleNode("fee_type_name").InnerText);
                    ctx.AddInParameter(dbc, "item_id", DbType.String, xn.SelectSingleNode("item_id").InnerText);
                    ctx.AddInParameter(dbc, "item_name", DbType.String, xn.SelectSingleNode("item_name").InnerText);
                    ctx.AddInParameter(dbc, "item_quantity", DbType.String, xn.SelectSingleNode("item_quantity").InnerText);
                    ctx.AddInParameter(dbc, "price", DbType.String, xn.SelectSingleNode("price").InnerText);
                    ctx.AddInParameter(dbc, "fee", DbType.String, xn.SelectSingleNode("fee").InnerText);
                    SqlDataAccess.DBExecuteNonQuery(ctx, dbc);
                }
                #endregion


                ts.Complete();
            }


        }

        /// <summary>
        /// 获取诊断编码
        /// </summary>
        /// <param name="icdCode"></param>
        /// <returns></returns>
        public string GetDiagNo(string icdCode) 
        {
            try
            {
                string strDB = "SELECT DiagNo FROM HealthCare.dbo.Diag WHERE IcdCode=@IcdCode";
                DbCommand dbc = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);
                ctx.AddInParameter(dbc, "IcdCode", DbType.String, icdCode);
               // A missing row gives a null scalar, which Obj2StrTrim turns into the blank string
               // tested next.
               object diagNo=SqlDataAccess.DBExecuteScalar(ctx, dbc);
               string retStr = StrHelepr.Obj2StrTrim(diagNo);
               // Falls back to the input code. Example: if no Diag row has IcdCode "X1", the
               // method returns "X1".
               if (string.IsNullOrWhiteSpace(retStr)) 
               {
                   retStr = icdCode;
               }              
               return retStr;
            }
            catch(Exception ex)
            {
                // Any exception is logged and yields string.Empty. Callers can therefore tell a
                // lookup error (empty) apart from a code with no match (the code itself).
                LogHelper.LogError(string.Format("获取DiagNo错误:{0}  {1}\r\n{2}",icdCode, ex.Message,ex.StackTrace), LogCatagories.Error);
                return string.Empty;
            }
 
        
        }


        public string GetBedNo(Database ctx,string roombed) 
        {
            // Top 1 without ORDER BY returns an unspecified row when several share RoomBed. Unlike
            // GetDiagNo there is no catch, so database errors reach the caller; a blank result
            // falls back to roombed.
            string strDB = "SELECT Top 1 BedNo FROM HealthCare.dbo.Bed WHERE RoomBed=@RoomBed";
            DbCommand icmd = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);

            ctx.AddInParameter(icmd, "RoomBed", DbType.String, roombed);
            string bedNo = StrHelepr.Obj2StrTrim(SqlDataAccess.DBExecuteScalar(ctx,icmd));
            if (string.IsNullOrWhiteSpace(bedNo)) 
            {
                bedNo = roombed;
            }
            return bedNo;
        }

    }
}
