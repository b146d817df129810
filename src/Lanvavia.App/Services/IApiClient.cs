/*
 * Gets a path, or posts a body to it, and returns the reply as the requested type.
 */
namespace Lanvavia.App.Services;

public interface IApiClient
{
    Task<T> GetAsync<T>(string path);
    Task<T> PostAsync<T>(string path, object body);
}
