// Stand-in for the hospital's HIS web service and the data platform's REST service: a small HTTP
// server on 127.0.0.1 that answers from the data files beside it.
//   POST {prefix}his       form fields head and body, as WebService.TestInterface sends them; answers
//                          the rows of his-data.xml under the method named in the head whose key
//                          attribute is the key in the body.
//   POST {prefix}platform  the JSON request that the data-platform handlers send; answers the rows of
//                          platform-data.json under the TranCode whose update_time lies in the date
//                          range, one page of the given size.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly XElement hisData;
        private readonly JObject platformData;

        /// <summary>Starts listening on the prefix, such as http://127.0.0.1:5081/.</summary>
        public StandInServer(string prefix)
        {
            hisData = XElement.Load(Path.Combine(AppContext.BaseDirectory, "his-data.xml"));
            using (JsonReader reader = new JsonTextReader(File.OpenText(Path.Combine(AppContext.BaseDirectory, "platform-data.json"))) { DateParseHandling = DateParseHandling.None })
                platformData = JObject.Load(reader);
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string reply;
            try
            {
                if (path.EndsWith("/his"))
                    reply = AnswerHis(HttpUtility.ParseQueryString(request));
                else if (path.EndsWith("/platform"))
                    reply = AnswerPlatform(JObject.Parse(request));
                else
                {
                    context.Response.StatusCode = 404;
                    reply = "No such service: " + path;
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                reply = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = path.EndsWith("/platform") ? "application/json; charset=utf-8" : "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string AnswerHis(NameValueCollection form)
        {
            string method = XElement.Parse(form["head"]).Element("serverName")?.Value;
            string key = XElement.Parse(form["body"]).Element("key")?.Value;
            XElement rows = hisData.Elements().FirstOrDefault(e => e.Name.LocalName == method);
            if (string.IsNullOrEmpty(key))
                return HisReply("0", "The key is empty.");
            if (rows == null)
                return HisReply("0", "Unknown method: " + method);
            return HisReply("1", "OK", rows.Elements("returnContent")
                .Where(r => (string)r.Attribute("key") == key)
                .Select(r => new XElement("returnContent", r.Elements())));
        }

        private static string HisReply(string code, string message, params object[] rows)
        {
            return new XElement("root",
                new XElement("returnCode", code),
                new XElement("returnMsg", message),
                new XElement("returnContents", rows)).ToString(SaveOptions.DisableFormatting);
        }

        private string AnswerPlatform(JObject request)
        {
            string tranCode = (string)request.SelectToken("Request.Head.TranCode") ?? string.Empty;
            JToken body = request.SelectToken("Request.Body");
            JArray rows = platformData[tranCode] as JArray;
            DateTime begin, end;
            int page, size;
            if (rows == null)
                return PlatformReply("300", "Unknown TranCode: " + tranCode, null);
            if (!DateTime.TryParse((string)body["begin_date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out begin)
                || !DateTime.TryParse((string)body["end_date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
                return PlatformReply("300", "begin_date and end_date must be dates.", null);
            if (!int.TryParse((string)body["page"], out page) || !int.TryParse((string)body["size"], out size) || page < 1 || size < 1)
                return PlatformReply("300", "page and size must be positive numbers.", null);
            JToken[] pageRows = rows
                .Where(r =>
                {
                    DateTime updated = DateTime.Parse((string)r["update_time"], CultureInfo.InvariantCulture);
                    return updated >= begin && updated <= end;
                })
                .Skip((page - 1) * size).Take(size).ToArray();
            return PlatformReply("100", "OK", new JObject(new JProperty("total", pageRows.Length), new JProperty("rows", new JArray(pageRows))));
        }

        private static string PlatformReply(string ackCode, string ackMessage, JObject data)
        {
            JObject body = data == null ? new JObject() : new JObject(new JProperty("data", data));
            return new JObject(new JProperty("Response", new JObject(
                new JProperty("Head", new JObject(new JProperty("AckCode", ackCode), new JProperty("AckMessage", ackMessage))),
                new JProperty("Body", body)))).ToString(Formatting.None);
        }
    }
}
