/*
 * Base class for the ADT handlers. Each handler opens two databases: ctx for the "HealthCare"
 * connection and Scanctx for the default connection. GetHandler turns an event-type string into a
 * new instance of the matching subclass. The caller then calls the Handler overload that subclass
 * overrides. The shared helpers read zones, dictionary views, site parameters, sequence values,
 * the server clock and record counts. They also write ward-operation log rows and queue the next
 * page of a paged task.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Text;

using IL.Common;
using IxviTra.Adapter.ReceiveToScanModel;
using IxviTra.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IxviTra.Adapter.BizComponent.ADT
{
	/// <summary>
	/// A subclass takes both database handles and every helper from here. Each helper that has a
	/// Database parameter runs against the handle passed in, not against a particular field.
	/// </summary>
	public abstract class ADTHandler
    {
		/// <summary>
		/// 数据库实例
		/// </summary>
        protected Database ctx;

        /// <summary>
        /// Opened from the default database. HL7_Scan is counted on it, and the subclasses pass it
        /// to MessageHelper.SaveSendMsg to record each request and response.
        /// </summary>
        protected Database Scanctx;
        /// <summary>
        /// Read once from appSettings when the type is first used; it is null when the key is
        /// missing.
        /// </summary>
        private static readonly string SEDING_APPLICATION = ConfigurationManager.AppSettings["SedingApplication"];
        

        /// <summary>
        /// 构造函数
        /// </summary>
		public ADTHandler()
		{
			// Both handles are built for each instance, so every GetHandler call creates fresh
			// Database objects. A connection named "HealthCare" must be configured for the
			// constructor to succeed.
			DatabaseProviderFactory dbFactory = new DatabaseProviderFactory();
			this.ctx = dbFactory.Create("HealthCare");
            this.Scanctx = dbFactory.CreateDefault();
		}


		/// <summary>
		/// 通过医院分院标识(HisZone)获取自定义分院标识（Zone）
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
        protected string GetZone(string value)
        {
            // Unlike the two-argument overload below, this version returns an empty string when no
            // HisInfo row matches, instead of falling back to the input.
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT Zone FROM HealthCare.dbo.HisInfo WHERE HisZone = @HisZone");

            DbCommand cmd = this.ctx.GetSqlStringCommand(sql.ToString());
            ctx.AddInParameter(cmd, "HisZone", DbType.AnsiString, value);
            // ExecuteDataSet yields a table even when no rows match, so Tables[0] is present and
            // the Rows.Count check below handles the empty case.
            var table = ctx.ExecuteDataSet(cmd).Tables[0];
            string zone = "";
            if (table.Rows.Count > 0)
            {
                zone = table.Rows[0]["Zone"].ToString();
            }
            return zone;
        }


        /// <summary>
        /// The match is on exact, case-sensitive strings and builds a new handler on each call. An
        /// unknown or null type reaches default and throws NotSupportedException with the type as
        /// its message. That exception is logged here and thrown again to the caller.
        /// </summary>
        public static ADTHandler GetHandler(string evntType)
        {
            try
            {
                switch (evntType)
                {
                    // Some events carry a bracketed sub-code such as [B01]-[B04]; A03, A31, A90,
                    // A91 and A92 are matched without one.
                    case("ADT^A01[B01]"):             
                        return new ADT_A01B01_Handler();
                    case("ADT^A01[B02]"):
                        return new ADT_A01B02_Handler();
                    case("ADT^A01[B03]"):
                        return new ADT_A01B03_Handler();
                    case("ADT^A01[B04]"):
                        return new ADT_A01B04_Handler();
                    case("ADT^A02[B01]"):
                        return new ADT_A02B01_Handler();
                    case("ADT^A04[B01]"):
                        return new ADT_A04B01_Handler();
                    case("ADT^A04[B02]"):
                        return new ADT_A04B02_Handler();
                    case("ADT^A04[B03]"):
                        return new ADT_A04B03_Handler();
                    case("ADT^A03"):
                        return new ADT_A03_Handler();
                    case("ADT^A08[B01]"):
                        return new ADT_A08B01_Handler();
                    case("ADT^A08[B02]"):
                        return new ADT_A08B02_Handler();
                    case("ADT^A31"):
                        return new ADT_A31_Handler();
                    case("ADT^A90"):
                        return new ADT_A90_Handler();
                    case("ADT^A91"):
                        return new ADT_A91_Handler();
                    case("ADT^A92"):
                        return new ADT_A92_Handler();
                    default:
                        throw new NotSupportedException(evntType);
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(ex);
                throw ex;
            }
        }
        /// <summary>
        /// The view name becomes a bracketed identifier. Each "]" is doubled so the name cannot
        /// close the bracket early; for example, A]B becomes [A]]B]. A null name becomes an empty
        /// identifier. Only rows with IsDel=0 are loaded.
        /// </summary>
        protected DataTable GetDictionView(Database ctx, string viewName)
        {
            DataTable dt = new DataTable();
            string sql = string.Format("SELECT  CodeID,CodeName,HisCodeID,MedCodeID FROM  HealthCare.dbo.[{0}]  WHERE IsDel=0", (viewName ?? string.Empty).Replace("]", "]]"));
            DbCommand cmd = SqlDataAccess.GetSqlStringCommand(ctx, sql);
            dt.Load(SqlDataAccess.ExecuteReader(ctx, cmd)); ;
            return dt;
        }
        /// <summary>
        /// Returns the first matching Zone, trimmed. When there is no row or the value is blank, it
        /// returns hisZone itself; for example, an unmapped "01" comes back as "01".
        /// </summary>
        protected string GetZone(Database ctx, string hisZone)
        {
            string sql = "SELECT top 1 Zone FROM HealthCare.dbo.HisInfo WHERE  HisZone=@HisZone";
            DbCommand cmd = SqlDataAccess.GetSqlStringCommand(ctx, sql);
            SqlDataAccess.AddInParameter(ctx, cmd, "HisZone", DbType.AnsiString, hisZone);
            System.String retValue = SqlDataAccess.ExecuteScalar(ctx, cmd).Obj2StrTrim();
            if (string.IsNullOrEmpty(retValue))
            {
                return hisZone;
            }
            return retValue; 
        }
        protected string GetSeq(Database ctx,string seqName)
        {
            // seqName is placed into the statement exactly as given, so it must be the name of an
            // existing sequence, optionally schema-qualified.
            string sql = string.Format("SELECT NEXT VALUE FOR {0}", seqName);
            DbCommand cmd = SqlDataAccess.GetSqlStringCommand(ctx, sql);
            object seq = SqlDataAccess.ExecuteScalar(ctx, cmd);
            // A null scalar becomes the string "0"; otherwise the sequence value is returned as
            // text.
            return (seq != null) ? seq.ToString() : "0";
        }
        /// <summary>
        /// Reads the database server's clock, so values agree with GETDATE() used in the SQL
        /// elsewhere; DateTime.Now is used only when the scalar is null.
        /// </summary>
        internal DateTime GetNow(Database ctx)
        {
            System.Object myTime = (DateTime)SqlDataAccess.ExecuteScalar(ctx, CommandType.Text, "select GETDATE()");
            if (myTime != null)
            {
                return Convert.ToDateTime(myTime.ToString());
            }
            return DateTime.Now;                
        }
        protected void AddNewWardLog(Database ctx, string visitNo, string updateUser, string OperateTypeInstr, string remark, string oldMsg, string newMsg)
        {
            // UpdateDateTime is stamped by the server. IP and Mac describe the machine running
            // this code, obtained through NetHelper, not the user named in updateUser.
            string sql = @" INSERT INTO HealthCare.dbo.Log_WardOperateLog( VisitNo ,  UpdateUser ,  UpdateDateTime ,   OperateTypeInstr , IP ,  Mac ,   Remark ,   OldContent ,   NewContent) VALUES( @VisitNo ,  @UpdateUser ,  GETDATE() ,   @OperateTypeInstr , @IP , @Mac ,   @Remark ,   @OldContent ,   @NewContent) ";
            DbCommand dc = SqlDataAccess.GetSqlStringCommand(ctx, sql);
            SqlDataAccess.AddInParameter(ctx, dc, "VisitNo", DbType.AnsiString, visitNo);
            SqlDataAccess.AddInParameter(ctx, dc, "UpdateUser", DbType.AnsiString, updateUser);
            SqlDataAccess.AddInParameter(ctx, dc, "OperateTypeInstr", DbType.AnsiString, OperateTypeInstr);
            SqlDataAccess.AddInParameter(ctx, dc, "IP", DbType.AnsiString, NetHelper.GetIP());
            SqlDataAccess.AddInParameter(ctx, dc, "Mac", DbType.AnsiString, NetHelper.GetMacAddress());
            SqlDataAccess.AddInParameter(ctx, dc, "Remark", DbType.AnsiString, remark);
            SqlDataAccess.AddInParameter(ctx, dc, "OldContent", DbType.AnsiString, oldMsg);
            SqlDataAccess.AddInParameter(ctx, dc, "NewContent", DbType.AnsiString, newMsg);
            SqlDataAccess.ExecuteNonQuery(ctx, dc);
        }
        
        /// <summary>
        /// Returns the number of Patient rows with this chart number, not a flag; 0 means the
        /// patient is absent. Errors propagate to the caller.
        /// </summary>
        protected int HasPatient(string chartNo)
        {
            try
            {
                string getSql = @"  select count(1)    from HealthCare.dbo.Patient   where ChartNo=@ChartNo  ";
                DbCommand getCmd = SqlDataAccess.GetSqlStringCommand(this.ctx, getSql);
                SqlDataAccess.AddInParameter(ctx, getCmd, "ChartNo", DbType.AnsiString, chartNo);
                return int.Parse(SqlDataAccess.ExecuteScalar(this.ctx, getCmd).Obj2StrTrim());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 获取配置参数
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        protected string GetParam(Database ctx, string key)
        {
            try
            {
                // Reads only rows for the fixed site number that are not deleted. Any failure is
                // logged under the Database category and returns an empty string, which is also
                // what an absent parameter gives.
                string sql = @"SELECT ParamValue FROM  HealthCare.dbo.SiteParamCtrl WHERE SiteNo='0000' AND ParamID=@ParamID AND IsDel=0";
                DbCommand cmd = SqlDataAccess.GetSqlStringCommand(ctx, sql);
                SqlDataAccess.AddInParameter(ctx, cmd, "ParamID", DbType.AnsiString, key);
                var value = SqlDataAccess.ExecuteScalar(ctx, cmd);
                return value.Obj2StrTrim();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(string.Format("获取参数错误:{0}  {1}\r\n{2}", key, ex.Message, ex.StackTrace), LogCatagories.Database);
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取扫码信息
        /// </summary>
        /// <param name="visitNo"></param>
        /// <param name="type"></param>
        protected int GetScanTaskCount(string visitNo,string type)
        {
            // Runs on Scanctx and counts HL7_Scan rows for this visit and task type with
            // TaskStatus 1, limited to rows updated after a fixed cutoff. NOLOCK lets the count
            // include uncommitted rows.
            string querySql = @"SELECT count(1) FROM dbo.HL7_Scan WITH(NOLOCK) WHERE VisitNo=@VisitNo and TaskType=@TaskType and TaskStatus=1 and UpdateTime>'2023-01-01'";
            DbCommand cmdQuery = SqlDataAccess.DBGetSqlStringCommand(this.Scanctx, querySql);
            Scanctx.AddInParameter(cmdQuery, "VisitNo", DbType.String, visitNo);
            Scanctx.AddInParameter(cmdQuery, "TaskType", DbType.String, type);
            int cnt = int.Parse(SqlDataAccess.DBExecuteScalar(this.Scanctx, cmdQuery).Obj2StrTrim());
            return cnt; 
        }
        protected int GetOriginalCount(string VisitNo)
        {
            // Runs on ctx, not Scanctx, and matches the visit number against patient_zyh.
            string querySql = @"SELECT count(1) FROM dbo.zhuyuan_original WITH(NOLOCK) WHERE patient_zyh=@VisitNo ";
            DbCommand cmdQuery = SqlDataAccess.DBGetSqlStringCommand(this.ctx, querySql);
            ctx.AddInParameter(cmdQuery, "VisitNo", DbType.String, VisitNo);
            int cnt = int.Parse(SqlDataAccess.DBExecuteScalar(this.ctx, cmdQuery).Obj2StrTrim());
            return cnt;
        }

        /// <summary>
        /// Both base overloads throw NotSupportedException naming the concrete type, so a subclass
        /// must override the overload its caller uses. In the handlers shown, m is the key sent to
        /// the web service and ID identifies the saved message.
        /// </summary>
        public virtual void Handler(string m, string ID) { throw new NotSupportedException(GetType().Name); }

        /// <summary>
        /// The data-platform handlers' form: m is one page of one data set.
        /// </summary>
        public virtual void Handler(TaskMessage m) { throw new NotSupportedException(GetType().Name); }

        /// <summary>
        /// Queues the same task for the next page (Parameter3 + 1) under a new TaskID, with the
        /// same type, dates and page size.
        /// </summary>
        protected void SetNextTask(TaskMessage m)
        {
            string sql = "INSERT INTO TaskMessage(TaskID, TaskType, Parameter1, Parameter2, Parameter3, Reserve3) VALUES(@TaskID,@TaskType,@Parameter1,@Parameter2,@Parameter3,@Reserve3)";
            DbCommand command = MySqlDataAccess.DBGetSqlStringCommand(ctx, sql);
            MySqlDataAccess.AddInParameter(ctx, command, "TaskID", DbType.AnsiString, GUIDHelper.NewGUID());
            MySqlDataAccess.AddInParameter(ctx, command, "TaskType", DbType.AnsiString, m.TaskType);
            MySqlDataAccess.AddInParameter(ctx, command, "Parameter1", DbType.AnsiString, m.Parameter1);
            MySqlDataAccess.AddInParameter(ctx, command, "Parameter2", DbType.AnsiString, m.Parameter2);
            // Parameter3 must parse as an int, or FormatException is thrown before anything is
            // inserted; for example, "3" is queued as "4". The new GUID keeps the queued row
            // distinct from the current task.
            MySqlDataAccess.AddInParameter(ctx, command, "Parameter3", DbType.AnsiString, (int.Parse(m.Parameter3) + 1).ToString());
            MySqlDataAccess.AddInParameter(ctx, command, "Reserve3", DbType.AnsiString, m.Reserve3);
            MySqlDataAccess.ExecuteNonQuery(ctx, command);
        }

    }
}
