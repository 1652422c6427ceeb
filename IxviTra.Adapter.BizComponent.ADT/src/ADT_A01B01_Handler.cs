using IL.Common;
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Transactions;
using System.Xml;

namespace IxviTra.Adapter.BizComponent.ADT
{
    /// <summary>
    /// 住院病人入院: asks the web service for the inpatient stay of the number in m and replaces
    /// that stay's rows in dbo.zhuyuan_original, with the columns that ADT_A02B01_Handler stores.
    /// </summary>
    public class ADT_A01B01_Handler : ADT_A02B01_Handler
    {
        /// <summary>
        /// m is the inpatient number sent in the request and used as the delete key; ID links the
        /// exchange in the message log. A failed reply throws before the local table is touched.
        /// </summary>
        public override void Handler(string m, string ID)
        {
            string code = string.Empty, retMsg = string.Empty;
            WebService ws = new WebService();
            OperateXmlUtil opa = new OperateXmlUtil();
            string cert = ConfigurationManager.AppSettings["cert"];

            string messageBody = opa.GetMsgBody(m);
            string requestMsg = opa.GetMsgHead("getInHospitalInfo", cert);
            string returnInfo = ws.TestInterface(requestMsg, messageBody);
            MessageHelper.SaveSendMsg(Scanctx, ID, "ADT^A01[B01]", requestMsg, messageBody, returnInfo);
            if (!opa.isSuccess(returnInfo, ref code, ref retMsg))
            {
                throw new Exception(retMsg);
            }

            XmlNodeList xnl = opa.GetContentRootNode(returnInfo).SelectNodes("//returnContents//returnContent");
            // An empty reply leaves the stored stay as it is.
            if (xnl.Count > 0)
            {
                // The delete and every insert commit or roll back together.
                using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    DbCommand delCmd = SqlDataAccess.DBGetSqlStringCommand(ctx, "delete from dbo.zhuyuan_original where patient_zyh=@patient_zyh");
                    ctx.AddInParameter(delCmd, "patient_zyh", DbType.String, m);
                    SqlDataAccess.DBExecuteNonQuery(ctx, delCmd);

                    string strDB = @"insert into dbo.zhuyuan_original(patient_zyh,patient_id,RY_DATE,RY_UNIT,RY_BQ,RY_BED,CY_DATE,CY_UNIT,CY_BQ,age,patient_name,Sex,address,JG_DOCT_GH,SZ_DOCT_GH,Nurse_grade,ICD_CODE_RY1,ICD_CODE_RY2,ICD_CODE_RY3,ICD_CODE_RY4,ICD_CODE_CY1,ICD_CODE_CY2,ICD_CODE_CY3,ICD_CODE_CY4,CY_Kind) Values(
@patient_zyh,@patient_id,@RY_DATE,@RY_UNIT,@RY_BQ,@RY_BED,@CY_DATE,@CY_UNIT,@CY_BQ,@age,@patient_name,@Sex,@address,@JG_DOCT_GH,@SZ_DOCT_GH,@Nurse_grade,@ICD_CODE_RY1,@ICD_CODE_RY2,@ICD_CODE_RY3,@ICD_CODE_RY4,@ICD_CODE_CY1,@ICD_CODE_CY2,@ICD_CODE_CY3,@ICD_CODE_CY4,@CY_Kind)";
                    foreach (XmlElement xn in xnl)
                    {
                        DbCommand icmd = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);
                        SetEntity(ctx, icmd, xn);
                        SqlDataAccess.DBExecuteNonQuery(ctx, icmd);
                    }
                    ts.Complete();
                }
            }
        }
    }
}
