/*
 * Fluent builder: WithApi and WithEnvironment return the builder for chaining, and Build
 * asynchronously produces the HttpRequestMessage.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Renvevio.DomainModels;

namespace Renvevio.Interfaces
{
    public interface IHttpRequestBuilder
    {
        IHttpRequestBuilder WithApi(ApiCallEntity entity);

        IHttpRequestBuilder WithEnvironment(IEnvironment environment);

        Task<HttpRequestMessage> Build();
    }
}
