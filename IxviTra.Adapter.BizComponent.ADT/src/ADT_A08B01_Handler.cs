/*
 * Fetches one page of records for transaction code "v_opd_diag_info" from a remote endpoint and
 * keeps the raw reply for later processing. Handler fills a fixed JSON request template field by
 * field and posts it to the Post_url app setting. It then checks that the reply head carries ack
 * code "100". When the reported total is not "0", it inserts the reply and the sent request into
 * TaskResponse in its own transaction, then calls SetNextTask. A blank reply or any other ack code
 * throws, so no row is stored and no next task is set.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IL.Common;
using IxviTra.Adapter.ReceiveToScanModel;
using IxviTra.Common;
using System.Configuration;

namespace IxviTra.Adapter.BizComponent.ADT
{
    public class ADT_A08B01_Handler : ADTHandler
    {
        /// <summary>
        /// Takes the date range from Parameter1 and Parameter2, the page from Parameter3 and the
        /// page size from Reserve3 of the task message. It returns nothing and signals failure only
        /// by throwing.
        /// </summary>
        public override void Handler(TaskMessage m)
        {
            string messageid = GUIDHelper.NewGUID();

            Restful restful = new Restful();
            // The {n} markers are never passed to string.Format. Each one is overwritten below by
            // SelectToken and Replace on its key, while patient_no and patient_name stay empty
            // strings.
            string json = @"{""Request"":{""Head"":{""LicId"":""YOUR_LIC_ID"",""RecAppId"":""HIS"",
        ""ContentType"":""text/json"",
        ""TranCode"":""{0}"",
        ""Timestamp"":""{5}"",
        ""OrgId"":""YOUR_ORG_ID"",""AppId"":""YOUR_APP_ID"",""Version"":""1.1"",""ServiceVersion"":""1.0"",
        ""RecOrgId"":""YOUR_ORG_ID"",""IPAddress"":""100.100.100.100"",""AppType"":""PC"",
        ""MessageId"":""{4}""},
        ""Body"":{
        ""end_date"":""{3}"",""size"":1,
        ""begin_date"":""{2}"",""page"":""{6}"",
        ""patient_no"":"""",
        ""patient_name"":"""",}}}";

            JToken token = JToken.Parse(json);
            // The parts are joined with dots, so this array becomes the query
            // Request.Head.Timestamp.
            var path = new string[] { "Request", "Head", "Timestamp" };
            var field = token.SelectToken(string.Join(".", path));
            // Uses local time, not UTC, in the form yyyy-MM-dd HH:mm:ss, and takes the place of
            // the {5} marker.
            field.Replace(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            path = new string[] { "Request", "Head", "TranCode" };
            field = token.SelectToken(string.Join(".", path));
            field.Replace("v_opd_diag_info");

            path = new string[] { "Request", "Head", "MessageId" };
            field = token.SelectToken(string.Join(".", path));
            field.Replace(messageid);

            // end_date takes Parameter2 while begin_date below takes Parameter1, so the parameter
            // order is the reverse of the field order in the template.
            path = new string[] { "Request", "Body", "end_date" };
            field = token.SelectToken(string.Join(".", path));
            field.Replace(m.Parameter2);
            
            path = new string[] { "Request", "Body", "begin_date" };
            field = token.SelectToken(string.Join(".", path));
            field.Replace(m.Parameter1);

            path = new string[] { "Request", "Body", "page" };
            field = token.SelectToken(string.Join(".", path));
            field.Replace(m.Parameter3);

            path = new string[] { "Request", "Body", "size" };
            field = token.SelectToken(string.Join(".", path));
            // size starts as the number 1 in the template and is replaced by Reserve3 as converted
            // to a JToken, so its JSON type follows Reserve3.
            field.Replace(m.Reserve3);


            string Post_url = ConfigurationManager.AppSettings["Post_url"];
            string strJson = string.Empty;
            // The same token is serialized again for RemarkContent, so the stored request text
            // matches what was posted.
            strJson = restful.Post(Post_url, Newtonsoft.Json.JsonConvert.SerializeObject(token));

            if (string.IsNullOrWhiteSpace(strJson))

                throw new Exception("无返回数据," + strJson);

            // Expects the reply to nest Head and Body under Response. If Response is missing, the
            // indexer returns null and reading Body from it throws.
            JObject jobject = JObject.Parse(strJson);
            JToken jToken = jobject["Response"];

            JToken body = jToken["Body"];
            JToken head = jToken["Head"];

            ResponseHead resHead = JsonConvert.DeserializeObject<ResponseHead>(head.ToString());

            // Any ack code other than the string "100" aborts with the server's AckMessage before
            // anything is written.
            if (resHead.AckCode != "100")
                throw new Exception("返回错误：" + resHead.AckMessage);

            JToken data = body["data"];

            // The cast reads total as text, so a numeric 0 and the string "0" both skip the insert
            // and SetNextTask. A total of 25, for example, goes on to store the reply.
            if ((string)data["total"] != "0")
            {
                // RequiresNew starts a transaction apart from any ambient one, so this insert
                // commits or rolls back by itself.
                using (System.Transactions.TransactionScope scope =
                       new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew))
                {

                    // Each row starts with Status 1, ErrNm 0 and no resolving message or time.
                    // Content holds the raw reply and RemarkContent holds the request.
                    string sql = "INSERT INTO TaskResponse(TaskID, TaskType, `Status`, Content, ErrNm, ResolvingMsg, ResolvingTime, RemarkContent) \r\n"
                                + "VALUES(@TaskID,@TaskType,1,@Content,0,null,null,@RemarkContent)";
                    // ctx comes from ADTHandler and is passed unchanged to each MySqlDataAccess
                    // call.
                    DbCommand dbCommand = MySqlDataAccess.DBGetSqlStringCommand(ctx, sql);
                    MySqlDataAccess.AddInParameter(ctx, dbCommand, "TaskID", DbType.AnsiString, m.TaskID);
                    MySqlDataAccess.AddInParameter(ctx, dbCommand, "TaskType", DbType.AnsiString, m.TaskType);
                    MySqlDataAccess.AddInParameter(ctx, dbCommand, "Content", DbType.AnsiString, strJson);
                    MySqlDataAccess.AddInParameter(ctx, dbCommand, "RemarkContent", DbType.AnsiString, JsonConvert.SerializeObject(token));
                    MySqlDataAccess.ExecuteNonQuery(ctx, dbCommand);

                    // If Complete is not called, disposing the scope rolls back the insert. An
                    // exception from ExecuteNonQuery skips this line and so leaves no row.
                    scope.Complete();
                }
                // Runs only after the scope is disposed, so the next task is set once the row is
                // committed and only when total is not "0".
                SetNextTask(m);
            }
        }
    }
}
