/*
 * Declares two string-returning remote calls, fetch and send, taking URLs, an auth token and
 * optional content.
 */
namespace Administration.Data.Contracts;
public interface IDataClient
{
    Task<string> FetchAsync(string systemUrl, string apiUrl, string authToken, string content = "");
    Task<string> SendAsync(string systemUrl, string apiUrl, string authToken, string content = "");
}
