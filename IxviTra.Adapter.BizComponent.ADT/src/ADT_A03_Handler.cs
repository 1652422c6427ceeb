/*
 * Builds a JSON request whose Head and Body fields come from the task message, posts it to the URL
 * in the Post_url app setting and checks the reply's AckCode. When the reply's data total is not
 * "0", the raw reply and the sent request are saved as one TaskResponse row in a new transaction,
 * and only then is SetNextTask called. A blank reply or an AckCode other than "100" throws, so
 * nothing is stored.
 */
using IL.Common;
using IxviTra.Adapter.ReceiveToScanModel;
using IxviTra.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.Common;
using System.Configuration;
using System.Transactions;

namespace IxviTra.Adapter.BizComponent.ADT
{
    public class ADT_A03_Handler : ADTHandler
    {
        public override void Handler(TaskMessage m)
        {
            // A fresh ID for each call, written into Head.MessageId below.
            string MessageID = GUIDHelper.NewGUID();
            var restful = new Restful();


            // The brace tokens are plain JSON string values, not format placeholders; each one
            // read below is overwritten through SelectToken and Replace.
            string message = "{\"Request\":{\"Head\":{\"LicId\":\"YOUR_LIC_ID\",\"RecAppId\":\"HIS\",\"ContentType\":\"text/json\",\"TranCode\":\"{0}\",\"Timestamp\":\"{5}\",\"OrgId\":\"YOUR_ORG_ID\",\"AppId\":\"YOUR_APP_ID\",\"Version\":\"1.1\",\"ServiceVersion\":\"1.0\",\"RecOrgId\":\"YOUR_ORG_ID\",\"IPAddress\":\"100.100.100.100\",\"AppType\":\"PC\",\"MessageId\":\"{4}\"},\"Body\":{\"end_date\":\"{3}\",\"size\":1,\"begin_date\":\"{2}\",\"page\":\"{6}\",\"patient_no\":\"\",\"patient_name\":\"\",}}}";
            JToken rootJson = JToken.Parse(message);
            JToken head_Timestamp = rootJson.SelectToken("Request.Head.Timestamp");
            // Uses local time, formatted to the second.
            head_Timestamp.Replace(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            JToken head_TranCode = rootJson.SelectToken("Request.Head.TranCode");
            head_TranCode.Replace("v_inp_discharge_info");
   
            JToken head_MessageId = rootJson.SelectToken("Request.Head.MessageId");
            head_MessageId.Replace(MessageID);
            JToken Body_end_date = rootJson.SelectToken("Request.Body.end_date");
            Body_end_date.Replace(m.Parameter2);
            JToken Body_begin_date = rootJson.SelectToken("Request.Body.begin_date");
            Body_begin_date.Replace(m.Parameter1);
            JToken Body_page = rootJson.SelectToken("Request.Body.page");
            Body_page.Replace(m.Parameter3);
            JToken Body_size = rootJson.SelectToken("Request.Body.size");
            // size starts as the number 1 but ends up holding whatever Reserve3 carries.
            Body_size.Replace(m.Reserve3);
            string Url = ConfigurationManager.AppSettings["Post_url"];
            string result = string.Empty;

            result = restful.Post(Url, JsonConvert.SerializeObject(rootJson));
           
            // Checked before parsing, because JObject.Parse cannot parse an empty reply.
            if (string.IsNullOrWhiteSpace(result))
                throw new Exception("无返回数据," + result);
            JObject responseJson = JObject.Parse(result);
            JToken root = responseJson["Response"];
            JToken body = root["Body"];
            JToken head = root["Head"];
            ResponseHead resHead = JsonConvert.DeserializeObject<ResponseHead>(head.ToString()); 
            if (resHead.AckCode != "100")
                throw new Exception("返回错误：" + resHead.AckMessage);
            JToken dataJson = body["data"];
            // The cast turns either a string or a numeric total into text, so both "0" and 0 skip
            // the insert and SetNextTask.
            if ((string)dataJson["total"] != "0")
            {

                // RequiresNew keeps the insert out of any ambient transaction; if an exception
                // hits before Complete, disposing the scope rolls the insert back.
                using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew))
                {
                    string sql = @"INSERT INTO TaskResponse(TaskID, TaskType, `Status`, Content, ErrNm, ResolvingMsg, ResolvingTime, RemarkContent) 
VALUES(@TaskID,@TaskType,1,@Content,0,null,null,@RemarkContent)";

                    DbCommand command = MySqlDataAccess.DBGetSqlStringCommand(ctx, sql);
                    MySqlDataAccess.AddInParameter(ctx, command, "TaskID", DbType.AnsiString, m.TaskID);
                    MySqlDataAccess.AddInParameter(ctx, command, "TaskType", DbType.AnsiString, m.TaskType);
                    MySqlDataAccess.AddInParameter(ctx, command, "Content", DbType.AnsiString, result);
                    // Stores the request exactly as it was sent, after every replacement.
                    MySqlDataAccess.AddInParameter(ctx, command, "RemarkContent", DbType.AnsiString, JsonConvert.SerializeObject(rootJson));
                    MySqlDataAccess.ExecuteNonQuery(ctx, command);
                    scope.Complete();
                }
                // Runs after the scope has been disposed and committed, so it is outside the
                // transaction.
                SetNextTask(m);
            }

           
        }
    }
}
