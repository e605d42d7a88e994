/*
 * Wraps one HttpClient that sends a request to an absolute URI and turns the reply into a type the
 * caller chooses. SendAsync picks the request body from the runtime type of the content: a raw
 * stream, a ready HttpContent, or an object serialized as JSON. It then adds any extra headers and
 * picks how to read the response from TResult: a None marker, a string, a parsed number, a
 * value-type conversion, or JSON deserialization. Send blocks on SendAsync for synchronous
 * callers. Every call on the instance shares the single client, with its handler and two-hour
 * timeout.
 */
using InvoiceSigner.Data;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text.Json;
using System.Threading.Tasks;

namespace InvoiceSigner.Services
{
    public class ExternalHttpClient
    {
        private HttpClient _client;
        private readonly ILogger<ExternalHttpClient> _logger;

        public ExternalHttpClient(ILogger<ExternalHttpClient> logger)
        {
            // With Manual, the handler attaches no client certificate by itself. The callback
            // accepts a server certificate only when validation reports no policy errors.
            var httpClientHandler = new HttpClientHandler()
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, certChain, policyErrors) =>
                {
                    return policyErrors == SslPolicyErrors.None;
                },
            };

            _client = new HttpClient(httpClientHandler);
            // The timeout applies to each request sent through this shared client.
            _client.Timeout = TimeSpan.FromHours(2);

            _logger = logger;
        }

        /// <summary>
        /// Waits on SendAsync through Result, so faults reach the caller wrapped in an
        /// AggregateException.
        /// </summary>
        public TResult Send<TResult>(string requestUri, HttpMethod method, object content, Dictionary<string, string> requestHeaders = null)
        {
            return SendAsync<TResult>(requestUri, method, content, requestHeaders).Result;
        }

        public async Task<TResult> SendAsync<TResult>(string requestUri, HttpMethod method, object content, Dictionary<string, string> requestHeaders = null)
        {

            // One options object serves both directions: null properties are left out of outgoing
            // JSON, and incoming property names match regardless of case.
            var _settings = new JsonSerializerOptions()
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                PropertyNameCaseInsensitive = true,
            };

            using (var request = new HttpRequestMessage())
            {
                // GET and HEAD never carry a body; any content passed with them is ignored.
                if (content != null && method != HttpMethod.Get && method != HttpMethod.Head)
                    switch (content)
                    {
                        // A stream is sent as-is with an octet-stream type; the StreamContent is
                        // disposed together with the request.
                        case Stream _stream:
                            request.Content = new StreamContent(_stream);
                            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
                            break;
                        // A prebuilt HttpContent keeps its own headers and is disposed together
                        // with the request.
                        case HttpContent _content:
                            request.Content = _content;
                            break;
                        // Any other object, such as an anonymous type or a list, becomes a JSON
                        // string body.
                        default:
                            request.Content = new StringContent(JsonSerializer.Serialize(content, _settings));
                            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
                            break;
                    }

                request.Method = method;
                if (requestHeaders?.Count > 0)
                {
                    // Headers.Add validates each name and value, and throws for content headers
                    // such as Content-Type, which belong on Content instead.
                    foreach (var kvp in requestHeaders)
                        request.Headers.Add(kvp.Key, kvp.Value);
                }
                // No base address is set, so the URI must be absolute; a relative path makes new
                // Uri throw UriFormatException.
                request.RequestUri = new Uri(requestUri);

                // ResponseHeadersRead returns as soon as the headers arrive; GetResponseString
                // reads the body later.
                using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    try
                    {
                        // These three statuses throw a plain Exception naming the status, e.g.
                        // "Http Error with code Conflict". Other non-success codes reach
                        // EnsureSuccessStatusCode, which throws HttpRequestException.
                        if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.Unauthorized)
                            throw new Exception($"Http Error with code {response.StatusCode}");

                        response.EnsureSuccessStatusCode();
                        // None returns its Value without reading the body.
                        if (typeof(TResult) == typeof(None))
                            return (TResult)(object)None.Value;

                        if (typeof(TResult) == typeof(string))
                        {
                            var result = await GetResponseString(response);
                            return (TResult)(object)result;
                        }
                        // The number cases parse with the current culture and throw
                        // FormatException on an empty or malformed body. The nullable variants
                        // instead return null when the body IsEmpty.
                        if (typeof(TResult) == typeof(decimal))
                        {
                            var result = await GetResponseString(response);
                            return (TResult)(object)decimal.Parse(result);
                        }
                        if (typeof(TResult) == typeof(decimal?))
                        {
                            var result = await GetResponseString(response);
                            return result.IsEmpty() ? (TResult)(object)null : (TResult)(object)decimal.Parse(result);
                        }
                        if (typeof(TResult) == typeof(int))
                        {
                            var result = await GetResponseString(response);
                            return (TResult)(object)int.Parse(result);
                        }
                        if (typeof(TResult) == typeof(int?))
                        {
                            var result = await GetResponseString(response);
                            return result.IsEmpty() ? (TResult)(object)null : (TResult)(object)int.Parse(result);
                        }
                        if (typeof(TResult) == typeof(double))
                        {
                            var result = await GetResponseString(response);
                            return (TResult)(object)double.Parse(result);
                        }
                        if (typeof(TResult) == typeof(double?))
                        {
                            var result = await GetResponseString(response);
                            return result.IsEmpty() ? (TResult)(object)null : (TResult)(object)double.Parse(result);
                        }
                        // Other value types go through Convert.ChangeType; e.g. a body of "true"
                        // with TResult bool yields true.
                        if (typeof(TResult).IsValueType)
                        {
                            var result = await GetResponseString(response);
                            return (TResult)Convert.ChangeType(result, typeof(TResult));
                        }

                        // Reference types other than string are deserialized from JSON; an empty
                        // body makes JsonSerializer throw.
                        return await DeserializeResponse<TResult>(response, _settings).ConfigureAwait(false);
                    }
                    catch (HttpRequestException ex)
                    {
                        // Unwraps the transport error so the caller sees the underlying cause when
                        // there is one.
                        throw ex.InnerException ?? ex;
                    }
                    finally
                    {
                        response.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole body as text. StreamReader detects the encoding from a byte order mark
        /// and otherwise uses UTF-8; the Content-Type charset is not consulted.
        /// </summary>
        private async Task<string> GetResponseString(HttpResponseMessage response)
        {
            using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var streamReader = new StreamReader(responseStream))
            {
                return await streamReader.ReadToEndAsync();
            }
        }

        private async Task<T> DeserializeResponse<T>(HttpResponseMessage response, JsonSerializerOptions settings)
        {
            var responseString = await GetResponseString(response);
            return JsonSerializer.Deserialize<T>(responseString, settings);
        }
    }
}
