/*
 * Stores one HIS request and its reply as a row in HL7_SendMsgLog through the Database it is
 * given, binding each text as a string parameter, so quotes and markup in the XML need no
 * escaping.
 */
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace IL.Common
{
    public static class MessageHelper
    {
        /// <summary>Logs one exchange with the HIS: the request's head and body and the reply.</summary>
        public static void SaveSendMsg(Database db, string id, string msgType, string head, string body, string reply)
        {
            string sql = "INSERT INTO HL7_SendMsgLog(MsgID, MsgType, MsgHead, MsgBody, ReplyMsg, SendTime) VALUES(@MsgID, @MsgType, @MsgHead, @MsgBody, @ReplyMsg, @SendTime)";
            DbCommand command = db.GetSqlStringCommand(sql);
            db.AddInParameter(command, "MsgID", DbType.String, id);
            db.AddInParameter(command, "MsgType", DbType.String, msgType);
            db.AddInParameter(command, "MsgHead", DbType.String, head);
            db.AddInParameter(command, "MsgBody", DbType.String, body);
            db.AddInParameter(command, "ReplyMsg", DbType.String, reply);
            db.AddInParameter(command, "SendTime", DbType.DateTime, DateTime.Now);
            // ADT_A01B01_Handler calls this before it checks the reply and before it opens its
            // TransactionScope, so this row stays even when the reply is a failure or the later
            // writes roll back.
            db.ExecuteNonQuery(command);
        }
    }
}
