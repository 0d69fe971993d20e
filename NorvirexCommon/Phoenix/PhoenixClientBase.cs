using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Norvirex.Phoenix
{
    /// <summary>
    /// HTTPS client of a device's Phoenix endpoints, with basic authentication. One HttpClient is
    /// kept per user and password.
    /// </summary>
    public class PhoenixClientBase : IDisposable
    {
        public static readonly Dictionary<string, HttpClient> httpClientDic = new Dictionary<string, HttpClient>();

        /// <summary>
        /// Last client looked up by a caller of httpClientDic.
        /// </summary>
        public static HttpClient httpClient;

        protected readonly HttpClient client;

        protected PhoenixClientBase(string username, string password)
        {
            lock (httpClientDic)
            {
                if (!httpClientDic.TryGetValue(username + password, out client))
                {
                    client = new HttpClient(new HttpClientHandler());
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
                    httpClientDic[username + password] = client;
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
