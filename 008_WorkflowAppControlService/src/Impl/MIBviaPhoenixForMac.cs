/*
 * Builds a MIBviaPhoenix client and, when an HttpClient is already cached under the key username +
 * password, uses reflection to reach that client's private handler. It then installs a certificate
 * callback on that handler that accepts every server certificate.
 */
using Norvirex.Phoenix;
using System.Net.Http;

namespace WorkflowAppControlService.Impl
{
    /// <summary>
    /// For mac to trust any server certificate
    /// </summary>
    public class MIBviaPhoenixForMac : MIBviaPhoenix
    {
        /// <param name="username">username for phoenix</param>
        /// <param name="password">password for phoenix</param>
        public MIBviaPhoenixForMac(string username = "Public", string password = "0000")
            : base(username, password)
        {
            // Allow server certificate error
            var key = username + password;
            // The lookup's out argument is the static PhoenixClientBase.httpClient field itself,
            // so the lookup writes into that shared field.
            if (PhoenixClientBase.httpClientDic.TryGetValue(key, out PhoenixClientBase.httpClient))
            {
                var _handler = typeof(HttpMessageInvoker)
                        .GetField("_handler", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .GetValue(PhoenixClientBase.httpClient) as HttpClientHandler;
                // The as-cast yields null when the field is missing or the handler is another
                // type, and that case is skipped. Only an empty callback slot is filled, so a
                // callback set elsewhere is kept.
                if (_handler != null && _handler.ServerCertificateCustomValidationCallback == null)
                {
                    _handler.ServerCertificateCustomValidationCallback
                        = (_, __, ___, ____) => true; // always true
                }
            }
        }
    }
}
