// Stand-in for West Wind's Westwind.Utilities package: HttpUtils and HttpRequestSettings,
// written from Westwind.Licensing's calls.
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Westwind.Utilities
{
    public class HttpRequestSettings
    {
        public string Url { get; set; }
        public string HttpVerb { get; set; } = "GET";
        public object Content { get; set; }
        public bool DontThrowOnErrorStatusCodes { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }

    public static class HttpUtils
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Sends Content as JSON and reads the JSON answer into T, also on an error status
        /// where DontThrowOnErrorStatusCodes is set. Throws where the server can't be reached.
        /// </summary>
        public static T JsonRequest<T>(HttpRequestSettings settings)
        {
            using (var request = new HttpRequestMessage(new HttpMethod(settings.HttpVerb), settings.Url))
            {
                if (settings.Content != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(settings.Content), Encoding.UTF8, "application/json");
                foreach (var header in settings.Headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                using (var response = Client.SendAsync(request).GetAwaiter().GetResult())
                {
                    if (!settings.DontThrowOnErrorStatusCodes)
                        response.EnsureSuccessStatusCode();
                    return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }
    }
}
