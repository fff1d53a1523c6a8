// Replacement of the pvblocks system's API client library (no registry serves it): the HTTP
// transport. Requests go to http://{Client}/api/{path} with JSON bodies and the API key in the
// X-Api-Key header.
using System.Net.Http.Json;
using System.Text.Json;

namespace pvblocks_api;

public interface IHttpService
{
    /// <summary>host[:port] of the pvblocks system.</summary>
    string Client { get; set; }
    string Apikey { get; set; }
    Task<T> Get<T>(string path);
    Task<string> GetString(string path);
    Task<T> Post<T>(string path, object? body);
    Task Delete(string path);
}

public class HttpService : IHttpService
{
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public string Client { get; set; } = "";
    public string Apikey { get; set; } = "";

    public async Task<T> Get<T>(string path) =>
        (await (await Send(HttpMethod.Get, path, null)).Content.ReadFromJsonAsync<T>(JsonOptions))!;

    public async Task<string> GetString(string path) =>
        await (await Send(HttpMethod.Get, path, null)).Content.ReadAsStringAsync();

    public async Task<T> Post<T>(string path, object? body) =>
        (await (await Send(HttpMethod.Post, path, body)).Content.ReadFromJsonAsync<T>(JsonOptions))!;

    public async Task Delete(string path) => await Send(HttpMethod.Delete, path, null);

    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body)
    {
        var request = new HttpRequestMessage(method, $"http://{Client}/api/{path}");
        if (!string.IsNullOrEmpty(Apikey))
        {
            request.Headers.Add("X-Api-Key", Apikey);
        }
        if (body != null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }
        var response = await HttpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }
}
