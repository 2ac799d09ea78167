/*
 * Maps node ids to TCP endpoints for the Raft RPC plane. The map is built once by TryCreate and
 * read through TryGetEndpoint. TryCreate returns an error Result for an empty list or a repeated
 * id, and throws only on a null list or a null endpoint. Ids are compared as ordinal strings, so
 * ids that differ only in case are distinct.
 */
using System.Collections.Immutable;
using System.Net;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Fixed <see cref="GraphNodeId"/> to TCP endpoint map for the Raft RPC plane. Built once
/// from validated configuration; immutable after construction.
/// </summary>
public sealed class GraphRaftTcpEndpointMap
{
    private readonly ImmutableDictionary<string, IPEndPoint> _byNodeId;

    private GraphRaftTcpEndpointMap(ImmutableDictionary<string, IPEndPoint> byNodeId)
    {
        _byNodeId = byNodeId;
    }

    public int Count => _byNodeId.Count;

    public static Result<GraphRaftTcpEndpointMap> TryCreate(IReadOnlyList<(GraphNodeId NodeId, IPEndPoint Endpoint)> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        if (endpoints.Count == 0)
        {
            return Result.Error<GraphRaftTcpEndpointMap>(GraphErrors.RaftRpc("Raft TCP endpoint map requires at least one endpoint."));
        }

        // Ordinal comparison is used in both the builder and the frozen dictionary, so duplicate
        // detection and lookup agree.
        var builder = new Dictionary<string, IPEndPoint>(StringComparer.Ordinal);
        foreach (var (nodeId, endpoint) in endpoints)
        {
            ArgumentNullException.ThrowIfNull(endpoint);
            if (!builder.TryAdd(nodeId.Value, endpoint))
            {
                return Result.Error<GraphRaftTcpEndpointMap>(GraphErrors.RaftRpc(
                    $"Duplicate raft TCP endpoint for node '{nodeId.Value}'."));
            }
        }

        return Result.Success<GraphRaftTcpEndpointMap>(
            new GraphRaftTcpEndpointMap(builder.ToImmutableDictionary(StringComparer.Ordinal)));
    }

    /// <summary>
    /// Returns an error Result naming the node, rather than throwing, when no endpoint is
    /// registered.
    /// </summary>
    public Result<IPEndPoint> TryGetEndpoint(GraphNodeId nodeId)
    {
        if (!_byNodeId.TryGetValue(nodeId.Value, out var endpoint))
        {
            return Result.Error<IPEndPoint>(GraphErrors.RaftRpc(
                $"No raft TCP endpoint for node '{nodeId.Value}'."));
        }

        return Result.Success<IPEndPoint>(endpoint);
    }
}
