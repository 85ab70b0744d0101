/*
 * Posts analytics events to the Amplitude HTTP API and reduces each outcome to a SendResult.
 * SendEvent serializes the event through its ToString JSON and hands it to DoApiCall. DoApiCall
 * sends it to the httpapi endpoint over one HttpClient shared by every instance. DoApiCall does
 * not rethrow failures from the request: it maps the HTTP status or any exception to a result, so
 * callers decide what to do from the enum alone.
 */
using ClickShare.Helpers;
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace ClickShare.Amplitude
{
    public enum SendResult
    {
        Success,
        Throttled,
        ServerError
    }

    internal class AmplitudeApi
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created once for the type and reused by every call; it accepts gzip or deflate responses
        /// and goes through the system proxy settings.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            Proxy = WebRequest.GetSystemWebProxy(),
            UseProxy = true
        });

        public AmplitudeApi()
        {
        }

        public Task<SendResult> SendEvent(AmplitudeEvent amplitudeEvent)
        {
            return DoApiCall("httpapi", amplitudeEvent.ToString());
        }

        private async Task<SendResult> DoApiCall(string endPoint, string data)
        {
            var result = SendResult.Success;
            using var content = new StringContent(data, Encoding.UTF8, "application/json");
            try
            {
                using var response = await httpClient.PostAsync("https://api.amplitude.com/2/" + endPoint, content);
                // Status mapping: 503 gives ServerError, 429 gives Throttled and is logged, and
                // 404 gives ServerError. Anything below 400, such as 200, keeps the initial
                // Success.
                if ((int)response.StatusCode >= 500)
                {
                    result = SendResult.ServerError;
                }
                else if ((int)response.StatusCode >= 400)
                {
                    if ((int)response.StatusCode == 429)
                    {
                        result = SendResult.Throttled;
                        Log.Error("Too many requests");
                    }
                    else
                    {
                        result = SendResult.ServerError;
                    }
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                // Network and DNS failures land here; only the message is logged, not the stack
                // trace.
                Log.Error(httpRequestException.Message);
                result = SendResult.ServerError;
            }
            catch (Exception exception)
            {
                // Any other failure during the post, such as a timeout cancellation, is also
                // reported as ServerError.
                Log.Error(exception.Message);
                result = SendResult.ServerError;
            }

            return result;
        }
    }
}
