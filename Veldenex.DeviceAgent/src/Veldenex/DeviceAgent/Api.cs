/*
 * Posts JSON bodies to the management server and returns the parsed reply as a JsonElement that
 * stays valid after the call returns. One HttpClient is built per instance: it has a fixed base
 * address, does not follow redirects, and carries an optional bearer credential. Each Send call is
 * limited to 15 seconds on top of the caller's token. A 401 becomes UnauthorizedAccessException,
 * and any status other than 200 or 201 becomes HttpRequestException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Veldenex.DeviceAgent;

internal sealed class Api : IDisposable
{
    private readonly HttpClient client;
    public Api(Uri server, string credential)
    {
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = server,
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 384000
        };
        // With a null credential, requests go out with no Authorization header.
        if (credential != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credential);
    }
    public async Task<JsonElement> Send(string path, object body, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        token = deadline.Token;
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: Veldenex.Agent.Protocol.Json) };
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("Agent revoked");
        if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created) throw new HttpRequestException("Management request rejected");
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var memory = new System.IO.MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var count = await stream.ReadAsync(buffer, token);
            if (count == 0) break;
            // The body is streamed with ResponseHeadersRead, so it is counted here before each
            // write. For example, 383000 bytes already held plus a 4096-byte chunk throws instead
            // of buffering past 384000.
            if (memory.Length + count > 384000) throw new System.IO.InvalidDataException("Response too large");
            memory.Write(buffer, 0, count);
        }
        using var document = JsonDocument.Parse(memory.ToArray());
        // The document is disposed when the method returns, so the root is cloned to outlive it.
        return document.RootElement.Clone();
    }
    public void Dispose() => client.Dispose();
}
