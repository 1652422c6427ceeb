using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;

namespace IL.Common
{
    /// <summary>
    /// Client of the hospital's HIS web service, at the address that the appSetting "HisUrl" names.
    /// </summary>
    public class WebService
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>Posts the head and the body as a form and returns the reply text.</summary>
        public string TestInterface(string head, string body)
        {
            FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> { { "head", head }, { "body", body } });
            HttpResponseMessage response = Client.PostAsync(ConfigurationManager.AppSettings["HisUrl"], form).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
