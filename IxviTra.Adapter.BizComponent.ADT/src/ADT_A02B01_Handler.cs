/*
 * Handles one inpatient discharge message: it asks a web service for the inpatient record of the
 * given RY_ID, stores the request and reply with MessageHelper.SaveSendMsg, and stops unless the
 * reply reports success, holds at least one returnContent element and carries a usable CY_DATE. It
 * then copies every returnContent element into dbo.zhuyuan_original, inserting or updating
 * depending on GetOriginalCount. In the same transaction it adds up to three HL7_Scan task rows.
 * SetEntity binds the row parameters for both the insert and the update statement.
 */
using IL.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Transactions;
using System.Xml;

namespace IxviTra.Adapter.BizComponent.ADT
{
    /// <summary>
    /// 住院病人出院
    /// </summary>
    public class ADT_A02B01_Handler : ADTHandler
    {
        /// <summary>
        /// m is the RY_ID sent to the service and ID is the message id given to SaveSendMsg. Every
        /// early return before the transaction leaves the database untouched, but the message
        /// exchange is already stored by then.
        /// </summary>
        public override void Handler(string m, string ID)
        {

            string returnInfo = string.Empty, messageBody = string.Empty, requestMsg = string.Empty, code = string.Empty, retMsg = string.Empty;
            WebService ws = new WebService();
            OperateXmlUtil opa = new OperateXmlUtil();

            string tempCert = ConfigurationManager.AppSettings["cert"];
            string RY_ID = m;

            messageBody = opa.GetMsgBody(RY_ID);
            // "getInHospitalInfo" names the remote operation and the "cert" app setting goes into
            // the head; ws.TestInterface sends head and body together and returns the raw reply
            // text.
            requestMsg = opa.GetMsgHead("getInHospitalInfo", tempCert);
            returnInfo = ws.TestInterface(requestMsg, messageBody);
            // The exchange is stored before the success check, so failed calls are also recorded
            // under this ID and the type "ADT^A02[B01]".
            IL.Common.MessageHelper.SaveSendMsg(Scanctx, ID, "ADT^A02[B01]", requestMsg, messageBody, returnInfo);
            // A failed reply surfaces as an Exception carrying the service's retMsg, which the
            // caller of Handler must handle.
            if (!opa.isSuccess(returnInfo, ref code, ref retMsg))
            {
                throw new Exception(retMsg);
            }

            XmlNode xmlNode = opa.GetContentRootNode(returnInfo);

           
            // The leading "//" searches the whole reply document, not only below xmlNode; with no
            // returnContent element there is nothing to store and the handler returns quietly.
            XmlNodeList xnl = xmlNode.SelectNodes("//returnContents//returnContent");
            if (!(xnl.Count > 0))
                return;

     
            // Takes the first element whose qualified name is CY_DATE anywhere in the document. If
            // no such element exists, SelectSingleNode returns null and reading InnerText throws a
            // NullReferenceException.
            string CY_DATE = xmlNode.SelectSingleNode("//*[name()='CY_DATE']").InnerText;
            
            if (!string.IsNullOrWhiteSpace(CY_DATE)) 
            {
                try
                {
                    // DateTime.Parse uses the current culture. Example: "2009-12-31" is earlier
                    // than 2010-01-01, so the handler returns without writing anything.
                    // "2050-01-02" also returns, while "2050-01-01" itself is accepted because the
                    // test is strictly greater.
                    DateTime cy_date = DateTime.Parse(CY_DATE);
                    if ((cy_date < DateTime.Parse("2010-01-01")) || (cy_date > DateTime.Parse("2050-01-01")))
                    {
                        return;
                    }
                
                }catch
                {
                    // A CY_DATE that cannot be parsed is treated like a missing one: silent
                    // return, no exception.
                    return;
                }

            }else
            {
                return;
            }

            // Like CY_DATE, a missing RY_DATE element makes InnerText throw here.
            string RY_DATE = xmlNode.SelectSingleNode("//*[name()='RY_DATE']").InnerText;

            // The count is read once, before the transaction. Every returnContent element then
            // follows the same branch: all are inserted when it is zero or less, and all are
            // updated otherwise.
            int originalCount = GetOriginalCount(RY_ID);
            // RequiresNew starts a fresh transaction even inside an ambient one. Enlisted work on
            // both ctx and Scanctx is rolled back if an exception escapes before ts.Complete.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                #region  调用临时表
                if (!(originalCount > 0))
                {
                    string strDB = @"insert into dbo.zhuyuan_original(patient_zyh,patient_id,RY_DATE,RY_UNIT,RY_BQ,RY_BED,CY_DATE,CY_UNIT,CY_BQ,age,patient_name,Sex,address,JG_DOCT_GH,SZ_DOCT_GH,Nurse_grade,ICD_CODE_RY1,ICD_CODE_RY2,ICD_CODE_RY3,ICD_CODE_RY4,ICD_CODE_CY1,ICD_CODE_CY2,ICD_CODE_CY3,ICD_CODE_CY4,CY_Kind) Values(
@patient_zyh,@patient_id,@RY_DATE,@RY_UNIT,@RY_BQ,@RY_BED,@CY_DATE,@CY_UNIT,@CY_BQ,@age,@patient_name,@Sex,@address,@JG_DOCT_GH,@SZ_DOCT_GH,@Nurse_grade,@ICD_CODE_RY1,@ICD_CODE_RY2,@ICD_CODE_RY3,@ICD_CODE_RY4,@ICD_CODE_CY1,@ICD_CODE_CY2,@ICD_CODE_CY3,@ICD_CODE_CY4,@CY_Kind)";

                    // A new command is built for each element because each one carries its own
                    // parameter set from SetEntity.
                    foreach (XmlElement xn in xnl)
                    {
                        DbCommand icmd = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);
                        SetEntity(ctx, icmd, xn);
                        SqlDataAccess.ExecuteNonQuery(ctx, icmd);
                    }

                }
                else
                {
                    // The update matches rows on the pair patient_zyh and patient_id taken from
                    // each element. An element with no matching row changes nothing, and no insert
                    // follows.
                    string strDB = @"update dbo.zhuyuan_original set RY_DATE=@RY_DATE,
RY_UNIT=@RY_UNIT,
RY_BQ=@RY_BQ,
RY_BED=@RY_BED,
CY_DATE=@CY_DATE,
CY_UNIT=@CY_UNIT,
CY_BQ=@CY_BQ,
age=@age,
patient_name=@patient_name,
Sex=@Sex,
address=@address,
JG_DOCT_GH=@JG_DOCT_GH,
SZ_DOCT_GH=@SZ_DOCT_GH,
Nurse_grade=@Nurse_grade,
ICD_CODE_RY1=@ICD_CODE_RY1,
ICD_CODE_RY2=@ICD_CODE_RY2,
ICD_CODE_RY3=@ICD_CODE_RY3,
ICD_CODE_RY4=@ICD_CODE_RY4,
ICD_CODE_CY1=@ICD_CODE_CY1,
ICD_CODE_CY2=@ICD_CODE_CY2,
ICD_CODE_CY3=@ICD_CODE_CY3,
ICD_CODE_CY4=@ICD_CODE_CY4,
CY_Kind=@CY_Kind where patient_zyh=@patient_zyh and patient_id=@patient_id";
                    foreach (XmlElement xn in xnl)
                    {
                        DbCommand icmd = SqlDataAccess.DBGetSqlStringCommand(ctx, strDB);
                        SetEntity(ctx, icmd, xn);
                        SqlDataAccess.ExecuteNonQuery(ctx, icmd);
                    }
                }


                // UpdateTime is set by GETDATE() on the database server, not from the application
                // clock. The same SQL text is reused for all three task types below.
                string strDBScan = @"INSERT INTO HL7_Platform.dbo.HL7_Scan  (ID ,ChartNo,VisitNo,OtherNo1,OtherNo2,OtherNo3,OtherName ,  TaskType ,  TaskStatus ,  UpdateUser ,  UpdateTime,Reserve1) VALUES (@ID ,@ChartNo ,@VisitNo ,@OtherNo1 ,  @OtherNo2 ,@OtherNo3 ,@OtherName ,@TaskType ,@TaskStatus , @UpdateUser , GETDATE(),@Reserve1)";

                // The B02 task row is written only when GetScanTaskCount returns zero or less for
                // this RY_ID and type. The same guard precedes the B03 and B04 rows.
                if (!(GetScanTaskCount(RY_ID, "ADT^A01[B02]") > 0))
                {

                    DbCommand sCmd = SqlDataAccess.DBGetSqlStringCommand(Scanctx, strDBScan);
                    // Each task row gets a new GUID as ID; ChartNo and VisitNo both hold RY_ID,
                    // and OtherNo1 holds the CY_DATE text as received.
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "ID", DbType.AnsiString, Guid.NewGuid().ToString());
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "ChartNo", DbType.AnsiString, RY_ID);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "VisitNo", DbType.AnsiString, RY_ID);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo1", DbType.AnsiString, CY_DATE);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo2", DbType.AnsiString, "");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo3", DbType.AnsiString, "");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherName", DbType.AnsiString, "住院处方单");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "TaskType", DbType.AnsiString, "ADT^A01[B02]");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "TaskStatus", DbType.Int32, 1);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "UpdateUser", DbType.AnsiString, "9999");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "Reserve1", DbType.AnsiString, "");
                    SqlDataAccess.ExecuteNonQuery(Scanctx, sCmd);
                }


                // Same row shape as above, differing only in OtherName and TaskType
                // "ADT^A01[B03]".
                if (!(GetScanTaskCount(RY_ID, "ADT^A01[B03]") > 0))
                {
 
                    DbCommand sCmd = SqlDataAccess.DBGetSqlStringCommand(Scanctx, strDBScan);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "ID", DbType.AnsiString, Guid.NewGuid().ToString());
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "ChartNo", DbType.AnsiString, RY_ID);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "VisitNo", DbType.AnsiString, RY_ID);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo1", DbType.AnsiString, CY_DATE);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo2", DbType.AnsiString, "");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo3", DbType.AnsiString, "");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherName", DbType.AnsiString, "住院收费数据明细");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "TaskType", DbType.AnsiString, "ADT^A01[B03]");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "TaskStatus", DbType.Int32, 1);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "UpdateUser", DbType.AnsiString, "9999");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "Reserve1", DbType.AnsiString, "");
                    SqlDataAccess.ExecuteNonQuery(Scanctx, sCmd);

                }

                // Same row shape again, for TaskType "ADT^A01[B04]".
                if (!(GetScanTaskCount(RY_ID, "ADT^A01[B04]") > 0))
                {

                    DbCommand sCmd = SqlDataAccess.DBGetSqlStringCommand(Scanctx, strDBScan);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "ID", DbType.AnsiString, Guid.NewGuid().ToString());
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "ChartNo", DbType.AnsiString, RY_ID);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "VisitNo", DbType.AnsiString, RY_ID);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo1", DbType.AnsiString, CY_DATE);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo2", DbType.AnsiString, "");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherNo3", DbType.AnsiString, "");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "OtherName", DbType.AnsiString, "住院转科转床");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "TaskType", DbType.AnsiString, "ADT^A01[B04]");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "TaskStatus", DbType.Int32, 1);
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "UpdateUser", DbType.AnsiString, "9999");
                    SqlDataAccess.AddInParameter(Scanctx, sCmd, "Reserve1", DbType.AnsiString, "");
                    SqlDataAccess.ExecuteNonQuery(Scanctx, sCmd);

                }

                #endregion
                // Reached only after every insert or update and every task row has run; any
                // exception before this point leaves the scope uncompleted.
                ts.Complete();
            }





        }

        /// <summary>
        /// Counts HealthCare.dbo.OutPatient rows that are joined to VisitRecord by VisitNo, belong
        /// to the given ChartNo and whose VisitStatus is not 'D'. The scalar is trimmed to a string
        /// and parsed with int.Parse, which throws if that string is not a number.
        /// </summary>
        private int GetOutNumByChartNo(string chartNo) 
        {
            string strDB = @"select count(1)	 
                                             from HealthCare.dbo.OutPatient a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  AND b.ChartNo= @ChartNo  
                                             AND a.VisitStatus<>'D'  ";
            DbCommand icmd = SqlDataAccess.GetSqlStringCommand(ctx, strDB);

            SqlDataAccess.AddInParameter(ctx, icmd, "ChartNo", DbType.AnsiString, chartNo);

            return int.Parse(StrHelepr.Obj2StrTrim(SqlDataAccess.ExecuteScalar(ctx, icmd)));
        }

        /// <summary>
        /// Same count as GetOutNumByChartNo, taken from HealthCare.dbo.Emergency instead of
        /// OutPatient.
        /// </summary>
        private int GetEmgNumByChartNo(string chartNo) 
        {
            string strDB = @"select count(1) from HealthCare.dbo.Emergency a, HealthCare.dbo.VisitRecord b	 
                                             where a.VisitNo = b.VisitNo  
                                             AND b.ChartNo= @ChartNo   AND a.VisitStatus<>'D'  ";
            DbCommand icmd = SqlDataAccess.GetSqlStringCommand(ctx, strDB);

            SqlDataAccess.AddInParameter(ctx, icmd, "ChartNo", DbType.AnsiString, chartNo);
           
            return int.Parse(StrHelepr.Obj2StrTrim(SqlDataAccess.ExecuteScalar(ctx,icmd)));
        }

        /// <summary>
        /// 设置数据库记录
        /// </summary>
        /// <param name="icmd"></param>
        /// <param name="xn"></param>
        protected void SetEntity(Database ctx, DbCommand icmd, XmlElement xn)
        {
            // Binds the 25 child elements of one returnContent by name, all as AnsiString. The
            // parameter names equal the placeholders in both the insert and the update statement,
            // so either can use this method. A missing child element makes InnerText throw a
            // NullReferenceException, which aborts the surrounding transaction.
            SqlDataAccess.AddInParameter(Scanctx, icmd, "patient_zyh", DbType.AnsiString, xn.SelectSingleNode("patient_zyh").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "patient_id", DbType.AnsiString, xn.SelectSingleNode("patient_id").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "RY_DATE", DbType.AnsiString, xn.SelectSingleNode("RY_DATE").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "RY_UNIT", DbType.AnsiString, xn.SelectSingleNode("RY_UNIT").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "RY_BQ", DbType.AnsiString, xn.SelectSingleNode("RY_BQ").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "RY_BED", DbType.AnsiString, xn.SelectSingleNode("RY_BED").InnerText);

            SqlDataAccess.AddInParameter(Scanctx, icmd, "CY_DATE", DbType.AnsiString, xn.SelectSingleNode("CY_DATE").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "CY_UNIT", DbType.AnsiString, xn.SelectSingleNode("CY_UNIT").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "CY_BQ", DbType.AnsiString, xn.SelectSingleNode("CY_BQ").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "age", DbType.AnsiString, xn.SelectSingleNode("age").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "patient_name", DbType.AnsiString, xn.SelectSingleNode("patient_name").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "Sex", DbType.AnsiString, xn.SelectSingleNode("Sex").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "address", DbType.AnsiString, xn.SelectSingleNode("address").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "JG_DOCT_GH", DbType.AnsiString, xn.SelectSingleNode("JG_DOCT_GH").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "SZ_DOCT_GH", DbType.AnsiString, xn.SelectSingleNode("SZ_DOCT_GH").InnerText);

            SqlDataAccess.AddInParameter(Scanctx, icmd, "Nurse_grade", DbType.AnsiString, xn.SelectSingleNode("Nurse_grade").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_RY1", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_RY1").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_RY2", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_RY2").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_RY3", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_RY3").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_RY4", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_RY4").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_CY1", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_CY1").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_CY2", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_CY2").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_CY3", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_CY3").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "ICD_CODE_CY4", DbType.AnsiString, xn.SelectSingleNode("ICD_CODE_CY4").InnerText);
            SqlDataAccess.AddInParameter(Scanctx, icmd, "CY_Kind", DbType.AnsiString, xn.SelectSingleNode("CY_Kind").InnerText);
        }
    }
}
