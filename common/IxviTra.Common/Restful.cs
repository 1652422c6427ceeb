using System.Net.Http;
using System.Text;

namespace IxviTra.Common
{
    /// <summary>Client of the data platform's REST service.</summary>
    public class Restful
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>Posts the JSON to the URL and returns the reply text.</summary>
        public string Post(string url, string json)
        {
            HttpResponseMessage response = Client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
