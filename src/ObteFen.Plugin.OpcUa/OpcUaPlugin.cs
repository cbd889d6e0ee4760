/*
 * Runs an OPC UA client as a host plugin, with its settings read once in StartAsync from the
 * context's configuration. StartAsync starts a background polling task without waiting for it.
 * Each pass of that task reads the configured node values in order, logs them and publishes one
 * bus event per value. Any failure closes the channel and reconnects after a fixed five-second
 * pause. StopAsync cancels the shared token source and awaits the loop, and DisposeAsync only
 * releases that source.
 */
using ObteFen.Plugin.SDK;
using Microsoft.Extensions.Logging;
using Workstation.ServiceModel.Ua;
using Workstation.ServiceModel.Ua.Channels;

namespace ObteFen.Plugin.OpcUa;

/// <summary>
/// OPC-UA protocol plugin — connects to an OPC UA server as a <b>client</b>, periodically reads the
/// configured nodes, and publishes each read value as a device event. Uses Workstation.UaClient.
/// </summary>
public sealed class OpcUaPlugin : IPlugin, IAsyncDisposable
{
    public string Id => "opcua";
    private IPluginContext? _context;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public Task StartAsync(IPluginContext context, CancellationToken ct)
    {
        _context = context;
        var cfg = context.Configuration;
        var endpoint = cfg.GetValueOrDefault("EndpointUrl");
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            context.Logger.LogWarning("OPC UA plugin: no EndpointUrl configured; idling.");
            return Task.CompletedTask;
        }

        // NodeIds is comma separated with entries trimmed and blanks dropped, so "ns=2;s=A,
        // ,ns=2;s=B" gives two ids, and a missing value gives an empty array.
        var nodeIds = (cfg.GetValueOrDefault("NodeIds") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A missing or non-numeric PollSeconds falls back to 5 seconds.
        var poll = TimeSpan.FromSeconds(int.TryParse(cfg.GetValueOrDefault("PollSeconds"), out var s) ? s : 5);

        // The linked source lets either the host token or StopAsync end the loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop is started and stored but not awaited, so StartAsync returns at once and
        // StopAsync can await the loop later.
        _loop = PollLoopAsync(endpoint, nodeIds, poll, _cts.Token);
        context.Logger.LogInformation("OPC UA plugin connecting to {Endpoint} ({Count} node(s)).", endpoint, nodeIds.Length);
        return Task.CompletedTask;
    }

    private async Task PollLoopAsync(string endpoint, string[] nodeIds, TimeSpan poll, CancellationToken ct)
    {
        var log = _context!.Logger;
        var appDescription = new ApplicationDescription
        {
            ApplicationName = "ObteFen Gateway",
            ApplicationUri = "urn:obtefen:gateway",
            ApplicationType = ApplicationType.Client
        };

        while (!ct.IsCancellationRequested)
        {
            // The channel is declared outside the try block so the finally block can close it.
            ClientSessionChannel? channel = null;
            try
            {
                channel = new ClientSessionChannel(
                    appDescription,
                    null,
                    new AnonymousIdentity(),
                    endpoint,
                    "http://opcfoundation.org/UA/SecurityPolicy#None");
                await channel.OpenAsync(ct);
                log.LogInformation("OPC UA connected: {Endpoint}.", endpoint);

                // The inner loop ends only by cancellation or by an exception, and an exception
                // leads to a reconnect.
                while (!ct.IsCancellationRequested)
                {
                    if (nodeIds.Length > 0)
                    {
                        // The node ids are parsed again on each poll, so a malformed id throws
                        // every time and forces the five-second reconnect cycle.
                        var readRequest = new ReadRequest
                        {
                            NodesToRead = nodeIds.Select(n => new ReadValueId
                            {
                                NodeId = NodeId.Parse(n),
                                AttributeId = AttributeIds.Value
                            }).ToArray()
                        };
                        var read = await channel.ReadAsync(readRequest);
                        var results = read.Results ?? [];
                        // Results are matched to node ids by position, and the bound on both
                        // lengths stops a short or long result array from indexing past either
                        // one.
                        for (var i = 0; i < results.Length && i < nodeIds.Length; i++)
                        {
                            var val = results[i].Value;
                            log.LogInformation("OPC UA {Node} = {Value}", nodeIds[i], val);
                            // Each value is published as its string form, so a null value is sent
                            // as null.
                            await _context.Bus.PublishAsync(new DeviceEvent
                            {
                                Source = Id,
                                Type = "node-value",
                                TimestampUtc = DateTimeOffset.UtcNow,
                                Data = new Dictionary<string, object?>
                                {
                                    ["nodeId"] = nodeIds[i],
                                    ["value"] = val?.ToString()
                                }
                            }, ct);
                        }
                    }
                    await Task.Delay(poll, ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                log.LogWarning("OPC UA {Endpoint} error ({Msg}); retrying in 5s.", endpoint, ex.Message);
            }
            finally
            {
                if (channel is not null)
                {
                    // Errors while closing are ignored so they do not replace the original error
                    // or stop the retry.
                    try { await channel.CloseAsync(); } catch { }
                }
            }
            // A cancellation during this pause ends the outer loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_cts is not null) await _cts.CancelAsync();
        if (_loop is not null)
        {
            // The loop already handles its own cancellation, and this catch is an extra guard.
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _context?.Logger.LogInformation("OPC UA plugin stopped.");
    }

    public ValueTask DisposeAsync()
    {
        // The loop task is not awaited here, so StopAsync is what stops it.
        _cts?.Dispose();
        return ValueTask.CompletedTask;
    }
}
