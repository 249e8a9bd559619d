/*
 * Generic HTTP calls by verb: each takes a URI, plus a body for POST and PUT, and returns the
 * answer as TResponse.
 */
namespace DaltaNia.Services;

public interface IRestService
{
    Task<TResponse> GetAsync<TResponse>(string uri) where TResponse : class;
    Task<TResponse> PostAsync<TRequest, TResponse>(string uri, TRequest data) where TResponse : class;
    Task<TResponse> PutAsync<TRequest, TResponse>(string uri, TRequest data) where TResponse : class;
    Task<TResponse> DeleteAsync<TResponse>(string uri) where TResponse : class;
}
