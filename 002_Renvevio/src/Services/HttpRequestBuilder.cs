/*
 * Builds an HttpRequestMessage from a stored API call definition, resolving text and parameter
 * values through an environment. Callers must set the call with WithApi and the environment with
 * WithEnvironment before awaiting Build, because Build reads both fields without checking them.
 * Build evaluates the request URI, then adds the enabled querystring parameters and the enabled
 * header parameters. It then parses the first enabled content parameter as JSON, and
 * BuildContentAsync turns that JSON into a body in one of four encodings. GetValueAsync resolves
 * each parameter's value according to its type.
 */
namespace Renvevio.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using Microsoft.AspNetCore.WebUtilities;
    using Newtonsoft.Json.Linq;
    using Renvevio.DomainModels;
    using Renvevio.Interfaces;

    public class HttpRequestBuilder : IHttpRequestBuilder
    {
        private ApiCallEntity _api;
        private DomainModels.IEnvironment _environment;

        public HttpRequestBuilder()
        {
        }

        public IHttpRequestBuilder WithApi(ApiCallEntity apiCallEntity)
        {
            _api = apiCallEntity;
            return this;
        }

        public IHttpRequestBuilder WithEnvironment(DomainModels.IEnvironment environment)
        {
            _environment = environment;
            return this;
        }

        public async Task<HttpRequestMessage> Build()
        {
            var method = new HttpMethod(_api.Method);

            // querystrings
            string uri = await _environment.EvaluateAsync(_api.RequestUri);
            // Only parameters with State set are used. If two have the same key name, the
            // dictionary indexer keeps the last one's value.
            var querystringParams = _api.Parameters.Where(e => e.State && e.Location == ParamLocationType.Querystring).ToList();
            var querystrings = new Dictionary<string, string>();
            foreach (var param in querystringParams)
            {
                querystrings[param.KeyName] = await GetValueAsync(param);
            }
            // AddQueryString URL-encodes each pair and appends it to the evaluated URI, using '?'
            // or '&' depending on whether the URI already has a query.
            var request = new HttpRequestMessage(method, QueryHelpers.AddQueryString(uri, querystrings));

            // headers
            var headerParams = _api.Parameters.Where(e => e.State && e.Location == ParamLocationType.Header);
            foreach (var param in headerParams)
            {
                // Removing the header first makes a later parameter with the same key name replace
                // the earlier value instead of adding a second one.
                if (request.Headers.Contains(param.KeyName))
                {
                    request.Headers.Remove(param.KeyName);
                }

                string value = await GetValueAsync(param);
                // Header values are added without format validation; a rejected header is skipped
                // silently, since the return value is ignored.
                request.Headers.TryAddWithoutValidation(param.KeyName, value);
            }

            // content (body)
            var bodyParam = _api.Parameters.Where(e => e.State && e.Location == ParamLocationType.Content).FirstOrDefault();
            // Only the first enabled content parameter counts. Its DefaultValue must be a JSON
            // object, or JObject.Parse throws.
            if (bodyParam != null && bodyParam.DefaultValue != null)
            {
                var body = JObject.Parse(bodyParam.DefaultValue);
                await BuildContentAsync(request, body);
            }

            return request;
        }

        private async Task<string> GetValueAsync(ApiCallParameterEntity param)
        {
            string value = null;
            // A Type value that matches none of the three cases leaves the result null.
            switch ((ApiCallParameterEntity.ParamType)param.Type)
            {
                case ApiCallParameterEntity.ParamType.UserInput:
                    value = await _environment.GetValueAsync(param.KeyName);
                    break;
                case ApiCallParameterEntity.ParamType.PredefinedValue:
                    // This value ignores the parameter and yields today's date in the current
                    // culture's short date format.
                    value = DateTime.Today.ToShortDateString();
                    break;
                case ApiCallParameterEntity.ParamType.Evaluated:
                    // A DefaultValue containing '{' is evaluated as a template. Any other value,
                    // including null, such as "abc", returns the environment's "token" value
                    // instead.
                    value = param.DefaultValue?.Contains('{') ?? false ? await _environment.EvaluateAsync(param.DefaultValue) : await _environment.GetValueAsync("token");
                    break;
            }

            return value;
        }

        private async Task BuildContentAsync(HttpRequestMessage request, JObject input)
        {
            // The expected shape is {"type":"json","json":{...}}, where "type" names the property
            // that holds the data. A missing or unknown type leaves content null, which then
            // clears request.Content.
            string contentType = input["type"]?.Value<string>();
            var form = contentType != null ? input[contentType] : null;
            HttpContent content = null;
            switch (contentType)
            {
                case "form-data":
                    // The data must be an array of objects with keyName and defaultValue; entries
                    // with an empty key or value are left out.
                    var forms = form.Select(e => KeyValuePair.Create(e["keyName"]?.Value<string>(), e["defaultValue"]?.Value<string>()));
                    var multiContent = new MultipartFormDataContent();
                    foreach (var kv in forms)
                    {
                        if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                        {
                            multiContent.Add(new StringContent(kv.Value), kv.Key);
                        }
                    }

                    multiContent.Headers.Add("ContentType", "multipart/form-data");
                    content = multiContent;
                    break;
                case "x-www-form-urlencoded":
                    var encodeForms = form.Select(e => KeyValuePair.Create(e["keyName"]?.Value<string>(), e["defaultValue"]?.Value<string>())).Where(e => !string.IsNullOrEmpty(e.Key) && !string.IsNullOrEmpty(e.Value));
                    content = new FormUrlEncodedContent(encodeForms) { Headers = { { "ContentType", "application/x-www-form-urlencoded;charset=utf-8" } } };
                    break;
                case "json":
                    // The nested JSON token is serialized and sent unchanged.
                    content = new StringContent(form.ToString(), Encoding.UTF8, "application/json") { Headers = { { "ContentType", "application/json;charset=utf-8" } } };
                    break;
                case "text":
                    // The named property must hold a plain string value.
                    content = new StringContent(form.Value<string>(), Encoding.UTF8) { Headers = { { "ContentType", "text/plain" } } };
                    break;
            }

            request.Content = content;

            // Nothing above awaits, so this line only satisfies the async signature.
            await Task.CompletedTask;
        }
    }
}
