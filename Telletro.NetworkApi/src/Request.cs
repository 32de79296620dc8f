/*
 * Sends one HTTP call described by an endpoint, method, body, query object and path-argument
 * object, and reports the outcome as a Result instead of throwing. Fetch builds the URI from the
 * config's Host, the endpoint path with {name} placeholders filled from path arguments, and a
 * query made from the query object's properties; it then adds the config's headers, sends through
 * the config's shared HttpClient and deserializes the JSON reply into T. Request is the variant
 * whose reply body is not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace Telletro.NetworkApi
{
    public class NullResponseBody { internal NullResponseBody() { } } // Needed for local logic to return a null Result<>

    /// <summary>
    /// Used for calls whose reply carries no data the caller needs; results hold a NullResponseBody
    /// rather than parsed content.
    /// </summary>
    public class Request : Request<NullResponseBody>
    {
        public Request(IEndpoint endpoint, Method method, object body, object query, object pathArguments, IConfig config)
            : base(endpoint, method, body, query, pathArguments, config) { }

        public Request(IEndpoint endpoint, Method method, object body, object query, IConfig config)
            : base(endpoint, method, body, query, config) { }

        /// <summary>
        /// An empty 2xx body deserializes to null, which would leave IsOk false, so every non-error
        /// result is replaced by Ok with a fresh NullResponseBody; errors pass through unchanged.
        /// </summary>
        public override async System.Threading.Tasks.Task<Result<NullResponseBody>> Fetch()
        {
            var result = await base.Fetch();
            if (!result.IsError) return Result<NullResponseBody>.Ok(new NullResponseBody());
            return result;
        }
    }

    /// <summary>
    /// All parts are fixed at construction except OverrideUri, while the config's Host, headers and
    /// client are read only when Fetch runs, so switching config between construction and Fetch
    /// changes the target.
    /// </summary>
    public class Request<T> where T : class
    {
        private readonly IEndpoint endpoint;
        private readonly Method method;
        private readonly IConfig config;
        private readonly object body;
        private readonly object query;
        private readonly object pathArguments;

        /// <summary>
        /// When set, CreateUri returns it unchanged, skipping Host, endpoint path, path arguments
        /// and query.
        /// </summary>
        public Uri OverrideUri { get; set; }

        /// <summary>
        /// A plain object has no public properties, so no placeholder in the path gets replaced.
        /// </summary>
        public Request(IEndpoint endpoint, Method method, object body, object query, IConfig config)
            : this(endpoint, method, body, query, new Object(), config)
        {
        }

        public Request(IEndpoint endpoint, Method method, object body, object query, object pathArguments, IConfig config)
        {
            this.endpoint = endpoint;
            this.method = method;
            this.body = body;
            this.query = query;

            this.config = config;
            this.pathArguments = pathArguments;
        }

        /// <summary>
        /// Each stage maps to one ErrorType: building the message gives MalformedRequest, an
        /// HttpRequestException while sending gives Network, any other send exception or a failed
        /// body read gives Unknown, a non-2xx status gives NotOk with its code, and unparseable
        /// JSON gives MalformedResponse.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<Result<T>> Fetch()
        {
            HttpRequestMessage request;
            try
            {
                request = new HttpRequestMessage
                {
                    RequestUri = CreateUri(),
                    Method = GetHttpMethod(),
                    Content = CreateHttpContent()
                };
                ApplyHeaders(request.Headers);
            }
            catch (Exception)
            {
                return Result<T>.MalformedRequestError();
            }
            HttpResponseMessage response;
            try
            {
                // Other exceptions, such as the TaskCanceledException HttpClient throws on a
                // timeout, fall to the Unknown branch.
                response = await config.HttpClient.SendAsync(request);
            }
            catch (Exception ex)
            {
                if (ex is HttpRequestException) return Result<T>.NetworkError();
                return Result<T>.UnexpectedError();
            }

            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                return Result<T>.NotOk((int)response.StatusCode);
            }

            string parseJson;
            try
            {
                parseJson = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                response.Dispose();
                return Result<T>.UnexpectedError();
            }

            // The body is already held as a string, so the response can be released before
            // parsing.
            response.Dispose();
            try
            {
                return Result<T>.Ok(JsonConvert.DeserializeObject<T>(parseJson));

            }
            catch (Exception)
            {
                return Result<T>.MalformedResponseError();
            }

        }

        public override string ToString()
        {
            return this.config.Host + ":" + endpoint.Path;
        }

        private Uri CreateUri()
        {
            if (OverrideUri != null) return OverrideUri;

            var baseUri = new Uri(this.config.Host);
            var uri = new UriBuilder(baseUri.Host);
            var path = endpoint.Path;
            foreach (var prop in pathArguments.GetType().GetProperties())
            {
                // Each public property replaces its {Name} placeholder with the value's ToString
                // text; a null value throws here and Fetch reports it as MalformedRequest.
                path = path.Replace("{" + prop.Name + "}", prop.GetValue(pathArguments, null).ToString());
            }

            uri.Port = baseUri.Port;
            uri.Scheme = baseUri.Scheme;
            uri.Path = path;
            uri.Query = BuildQuery();
            return uri.Uri;
        }

        private HttpContent CreateHttpContent()
        {
            // GET requests carry no content; the other methods send the body serialized as JSON
            // with an application/json content type.
            if (this.method == Method.Get) return null;
            return new StringContent(JsonConvert.SerializeObject(body))
            {
                Headers = {
                    ContentType = new MediaTypeHeaderValue("application/json") }
            };
        }

        private string BuildQuery()
        {
            // Example: new { console = "L", beltNumber = 3 } yields "console=L&beltNumber=3"; a
            // null value gives "name=", and an object with no properties gives an empty query.
            IEnumerable<string> queryFormat = query.GetType().GetProperties().Select(prop => $"{prop.Name}={prop.GetValue(query, null)}");
            return string.Join("&", queryFormat.ToArray());
        }

        private HttpMethod GetHttpMethod()
        {
            switch (method)
            {
                case Method.Get: return HttpMethod.Get;
                case Method.Post: return HttpMethod.Post;
                case Method.Put: return HttpMethod.Put;
                default: return HttpMethod.Get; // unsupported
            }
        }

        /// <summary>
        /// TryAddWithoutValidation skips the header format checks, and its return value is not
        /// read, so a header it refuses is dropped without notice.
        /// </summary>
        private void ApplyHeaders(HttpRequestHeaders headers)
        {
            foreach (KeyValuePair<string, string> headerPair in config.Headers)
            {
                headers.TryAddWithoutValidation(headerPair.Key, headerPair.Value);
            }
        }
    }



    /// <summary>
    /// Only the factory methods build one; each error factory sets an ErrorType and no value, and
    /// Ok sets a value and no error.
    /// </summary>
    public class Result<T> where T : class
    {
        public enum ErrorType
        {
            NotOk, Network, Unknown, MalformedResponse, MalformedRequest
        }

        private readonly T value;
        private readonly ErrorType? error;

        /// <summary>
        /// IsOk tests the value rather than the error, so Ok(null) from an empty reply is neither
        /// ok nor error.
        /// </summary>
        public bool IsOk { get { return value != null; } }
        public bool IsError { get { return error != null; } }
        public ErrorType? Error { get { return error; } }
        public T Value { get { return value; } }

        /// <summary>
        /// Read only by ToString: 200 for Ok, the HTTP status for NotOk and -1 for every other
        /// error.
        /// </summary>
        private readonly int responseCode = -1;
        private Dictionary<string, string> userInfo = new Dictionary<string, string>();

        private Result(T value, int responseCode, Dictionary<string, string> userInfo, ErrorType? error)
        {
            this.value = value;
            this.responseCode = responseCode;
            this.userInfo = userInfo;
            this.error = error;
        }

        internal static Result<T> NotOk(int code) { return new Result<T>(null, code, new Dictionary<string, string>(), ErrorType.NotOk); }
        internal static Result<T> Ok(T value) { return new Result<T>(value, 200, new Dictionary<string, string>(), null); }
        internal static Result<T> NetworkError() { return new Result<T>(null, -1, new Dictionary<string, string>(), ErrorType.Network); }
        internal static Result<T> UnexpectedError() { return new Result<T>(null, -1, new Dictionary<string, string>(), ErrorType.Unknown); }
        internal static Result<T> MalformedResponseError() { return new Result<T>(null, -1, new Dictionary<string, string>(), ErrorType.MalformedResponse); }
        internal static Result<T> MalformedRequestError() { return new Result<T>(null, -1, new Dictionary<string, string>(), ErrorType.MalformedRequest); }

        /// <summary>
        /// Returns false when there is no value or the write throws; otherwise writes the value
        /// re-serialized as JSON, replacing any existing file.
        /// </summary>
        public bool WriteToFile(string filePath)
        {
            if (!IsOk) return false;
            var json = JsonConvert.SerializeObject(Value);
            try
            {
                System.IO.File.WriteAllText(filePath, json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only NotOk results show their code, for example "Result Not OK - Response Code: 404";
        /// all others fall back to the type name.
        /// </summary>
        public override string ToString()
        {
            if (Error == ErrorType.NotOk)
            {
                return $"Result Not OK - Response Code: {responseCode}";
            }

            return base.ToString();
        }
    }
}
