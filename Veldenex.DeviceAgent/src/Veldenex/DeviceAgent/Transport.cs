/*
 * Implements the management poll by sending the inventory and queued reports to the poll endpoint
 * through Api and deserializing the reply into a Reply.
 */
using Veldenex.Agent;

namespace Veldenex.DeviceAgent;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
internal sealed class Transport : IManagementTransport
{
    private readonly Api api;
    public Transport(Api api) { this.api = api; }
    public async Task<Reply> Poll(Inventory inventory, IReadOnlyList<Report> reports, CancellationToken token)
    {
        var element = await api.Send("api/v1/mdm/poll", new { inventory, reports }, token);
        // A JSON null body deserializes to null and is turned into InvalidDataException.
        return JsonSerializer.Deserialize<Reply>(element.GetRawText(), Protocol.Json) ?? throw new System.IO.InvalidDataException("Missing response");
    }
}
