/*
 * MFNBase maps an underscore-form message type to a processor and offers SQL helpers for sequence
 * values, next sort numbers, input codes and single-column updates. MFN_Z2B_GY_KESHI upserts a
 * department row in dbo.his_unit. It reads the id from the XML message, counts rows with that id,
 * and then runs either an insert or an update. Resolving fills the @id, @name and @pym parameters
 * of that command from the same message. All of this runs in its own transaction scope, which
 * commits only after the command has run.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Xml;
using IxviTra.Common;
using IL.Common;
using System.Transactions;

namespace IxviTra.Adapter.BizComponent.MFN
{
    public abstract class MFNBase
    {
        protected const string MAD = "MAD";
        protected const string MUP = "MUP";
        protected const string MDL = "MDL";
        protected const string MAC = "MAC";

        /// <summary>
        /// Implementations take the raw message and its type. The department processor returns 1
        /// once its transaction has completed.
        /// </summary>
        public abstract int Process(String message, String msgType);

        /// <summary>
        /// type must already have '_' in place of '^'; the caller in BizComponent_MFN does this
        /// replacement.
        /// </summary>
        public static MFNBase GetProcessor(string type, Database ctx)
        {
            // The department types go to the department processor; the other listed dictionaries
            // have no processor yet and fail like an unlisted type.
            switch (type)
            {
                //供应科室
                case "MFN_Z1A":
                case "MFN_Z1B":
                case "MFN_Z1C":
                case "MFN_Z1D":
                case "MFN_Z1E":
                case "MFN_Z1F":
                case "MFN_Z1G":
                case "MFN_Z1H":
                case "MFN_Z1I":
                    return new MFN_Z2B_GY_KESHI(ctx);
                //医师
                case "MFN_Z3F":
                //医师类别
                case "MFN_Z3M":
                //护士
                case "MFN_Z4B":
                //医院标本类型
                case "MFN_Z7B":
                case "MFN_Z7C":
                //医院项目字典维护更新事件
                case "MFN_Z8B":
                case "MFN_Z8C":
                    throw new NotImplementedException();
                //供应科室字典维护更新事件
                case "MFN_Z2B":
                    return new MFN_Z2B_GY_KESHI(ctx);
                default:
                    throw new NotImplementedException();
            }
        }

        public static string GetSeq(Database ctx, string seqName)
        {
            //sql server 2012改用SEQUENCE
            string strSql = "SELECT NEXT VALUE FOR "+ seqName;
            DbCommand cmd = ctx.GetSqlStringCommand(strSql);
            object o = ctx.ExecuteScalar(cmd);
            // "0" is returned only when ExecuteScalar gives back a null reference.
            if (o != null)
                return o.ToString();
            else
                return "0";
        }

        public static object GetSortNum(Database ctx, string tableName)
        {
            // If the largest SeqNo is 41, the result is 42. On an empty table MAX yields NULL, so
            // the sum is NULL as well.
            string strSql = string.Format(" SELECT CONVERT(INT,MAX(SeqNo)) +1 FROM {0} ", tableName);
            DbCommand cmd = ctx.GetSqlStringCommand(strSql);
            return ctx.ExecuteScalar(cmd);
        }

        public static string GetInputCode(int inputType, string words)
        {
            // An inputType of 0 uses GetCode1 and any other value uses GetCode2. A null result
            // becomes "" so that the length check below cannot throw.
            words = (inputType == 0 ? InputCodeHelper.GetCode1(words) : InputCodeHelper.GetCode2(words)) ?? "";
            // The code is capped at 10 characters: a 14-character code keeps only its first 10.
            string inputCode = words.Length > 10 ? words.Substring(0, 10) : words;
            return inputCode;
        }

        public static void UpdateCommonColumn(string tableName, string columnName, object columnValue, string conditions, Database ctx)
        {
            // All four values are formatted straight into the statement text. A string columnValue
            // is therefore written without quotes, and conditions must be a complete SQL
            // predicate.
            string strSql = string.Format(@" UPDATE {0} SET {1} = {2} WHERE {3}", tableName, columnName, columnValue, conditions);
            DbCommand cmd = ctx.GetSqlStringCommand(strSql);
            ctx.ExecuteNonQuery(cmd);
        }
    }
    #region 科室字典维护

    /// <summary>
    /// 供应科室字典维护更新事件
    /// </summary>
    public class MFN_Z2B_GY_KESHI : MFNBase
    {
        /// <summary>
        /// Set only by the constructor, and used by Process and Division_SyncDel. Resolving uses
        /// the Database passed to it instead.
        /// </summary>
        private Database ctx = null;

        public MFN_Z2B_GY_KESHI(Database dbCtx)
        {
            ctx = dbCtx;
        }

        /// <summary>
        /// 科室信息：不存在则新增，存在则更新
        /// </summary>
        public override int Process(string message, string msgType)
        {
            // RequiresNew opens a transaction separate from any ambient one. If Complete is not
            // reached, disposing the scope rolls back the insert or update.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.RequiresNew))
            {
                String sqlExist = "select count(*) from dbo.his_unit where id=@id";
                OperateXmlUtil xu = new OperateXmlUtil();
                // The id is the "extension" attribute of the element whose root attribute has this
                // exact value.
                var id = xu.XpathRead(message, "//*[@root='2.16.156.10011.1.26']", "extension");
                DbCommand commandExist = SqlDataAccess.DBGetSqlStringCommand(ctx, sqlExist);
                ctx.AddInParameter(commandExist, "id", DbType.String, id);
                Int32 count = Convert.ToInt32(ctx.ExecuteScalar(commandExist));
                // No row with this id means the department is new, so it is inserted; otherwise
                // its name and pym are overwritten.
                if (count == 0)
                {
                    StringBuilder sqlInsert = new StringBuilder();
                    sqlInsert.Append(@"insert into dbo.his_unit(id,
                                                                name,
							                                    pym)
							                                    VALUES(@id,
                                                                @name,
							                                    @pym)");
                    DbCommand commandInsert = ctx.GetSqlStringCommand(sqlInsert.ToString());
                    // Resolving reads the id again and adds @id, @name and @pym to the command, so
                    // the command must not already have these parameters.
                    Resolving(message, ctx, commandInsert);
                    ctx.ExecuteNonQuery(commandInsert);
                }
                else
                {
                    StringBuilder sqlUpdate = new StringBuilder();
                    sqlUpdate.Append(@"update dbo.his_unit set name=@name,pym=@pym where id=@id");
                    DbCommand commandUpdate = ctx.GetSqlStringCommand(sqlUpdate.ToString());
                    Resolving(message, ctx, commandUpdate);
                    ctx.ExecuteNonQuery(commandUpdate);
                }
                ts.Complete();
            }
            return 1;
        }


        #region 科室同步删除记录

        /// <summary>
        /// 科室同步删除记录
        /// </summary>
        public void Division_SyncDel(string pkid)
        {
            StringBuilder sql = new StringBuilder();
            // The table is named with its database, so the row is deleted from
            // HealthCare.dbo.Division whatever database ctx points at. The AnsiString parameter
            // sends pkid as a non-Unicode string.
            sql.Append(@"delete from HealthCare.dbo.Division where DivNo=@DivNo");

            DbCommand command = ctx.GetSqlStringCommand(sql.ToString());

            ctx.AddInParameter(command, "DivNo", System.Data.DbType.AnsiString, pkid);

            ctx.ExecuteNonQuery(command);
        }
        /// <summary>
        /// 科室同步
        /// </summary>
        public void Resolving(string Content, Database ctx, DbCommand command)
        {
            string message = string.Empty;
            OperateXmlUtil xu = new OperateXmlUtil();
            // This is the same XPath and attribute that Process uses, so @id matches the id that
            // was counted.
            message = xu.XpathRead(Content, "//*[@root='2.16.156.10011.1.26']", "extension");
            ctx.AddInParameter(command, "id", DbType.String, message);

            var node = xu.XpathRead(Content, "//*[name()='assignedPrincipalOrganization']");
            // Only the first matching assignedPrincipalOrganization element is read.
            XmlNode assigned = node.Item(0);
            foreach (XmlNode child_assignedPrincipalOrganization in assigned.ChildNodes)
            {
                if (child_assignedPrincipalOrganization.Name == "name")
                {
                    // name and pym both come from the last child of the last child of the first
                    // "name" element: name from its "value" attribute and pym from its "code"
                    // attribute. The break stops the loop after that element.
                    message = child_assignedPrincipalOrganization.LastChild.LastChild.Attributes["value"].Value;
                    ctx.AddInParameter(command, "name", DbType.String, message);

                    message = child_assignedPrincipalOrganization.LastChild.LastChild.Attributes["code"].Value;
                    ctx.AddInParameter(command, "pym", DbType.String, message);
                    break;
                }
            }
        }
        #endregion
    }

    #endregion 科室字典维护
}
