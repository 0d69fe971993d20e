using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Norvirex.Common.DeviceControl;

namespace Norvirex.Phoenix
{
    /// <summary>
    /// A MIB item to post.
    /// </summary>
    public class Mib
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }
    }

    public class StringMib : Mib
    {
        [JsonPropertyName("value")]
        public string value { get; set; }
    }

    public class Request
    {
        [JsonPropertyName("items")]
        public List<Mib> Items { get; set; }
    }

    /// <summary>
    /// The device's status of one posted item; "0" is success.
    /// </summary>
    public class MibResult
    {
        [JsonPropertyName("key")]
        public string Key { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }
    }

    public class Response
    {
        [JsonPropertyName("items")]
        public List<MibResult> Items { get; set; }
    }

    /// <summary>
    /// Sets MIB items by posting them as JSON to the device's Phoenix MIB endpoint.
    /// </summary>
    public class MIBviaPhoenix : PhoenixClientBase
    {
        public MIBviaPhoenix(string username, string password) : base(username, password)
        {
        }

        public async Task<Response> PostMibAsync(string ip, Request request)
        {
            // Each item is written as its own type, so a StringMib keeps its value.
            var body = new Dictionary<string, object> { ["items"] = request.Items.Cast<object>().ToList() };
            var reply = await client.PostAsJsonAsync("https://" + ip + BrMibDefinition.PhoenixMibPath, body).ConfigureAwait(false);
            reply.EnsureSuccessStatusCode();
            return await reply.Content.ReadFromJsonAsync<Response>().ConfigureAwait(false);
        }
    }
}
