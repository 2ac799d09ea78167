using System.Buffers.Binary;
using System.Collections.Immutable;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Database;
using PelraNor.Topology;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Tests;

/// <summary>Shared builders and result checks for the tests.</summary>
internal static class TestSupport
{
    internal static readonly GraphPartitionId P0 = new(0);
    internal static readonly GraphPartitionId P1 = new(1);

    internal static ImmutableArray<GraphPartitionReplica> Replicas(params (uint Partition, string Node, bool Leader)[] replicas) =>
        [.. replicas.Select(r => new GraphPartitionReplica(new GraphPartitionId(r.Partition), new GraphNodeId(r.Node), r.Leader))];

    /// <summary>Two partitions on a, b and c; partition 0 led by a, partition 1 by b.</summary>
    internal static GraphPartitionMap ThreeNodeMap(string localNodeId) =>
        Ok(GraphPartitionMap.TryCreateFromReplicas(
            Replicas((0, "a", true), (0, "b", false), (0, "c", false), (1, "b", true), (1, "c", false), (1, "a", false)),
            localNodeId,
            3));

    internal static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess(out var value, out var error), error?.Message);
        return value;
    }

    internal static void Ok(Result result)
    {
        Assert.False(result.IsError(out var error), error?.Message);
    }

    /// <summary>Asserts the result failed and returns its error.</summary>
    internal static IError Fails<T>(Result<T> result)
    {
        Assert.False(result.IsSuccess(out _, out var error));
        return error;
    }

    internal static IError Fails(Result result)
    {
        Assert.True(result.IsError(out var error));
        return error;
    }

    /// <summary>A VertexPut payload: the vertex id (u64, little-endian), then the bytes.</summary>
    internal static byte[] VertexFrame(ulong vertexId, params byte[] bytes)
    {
        var frame = new byte[8 + bytes.Length];
        BinaryPrimitives.WriteUInt64LittleEndian(frame, vertexId);
        bytes.CopyTo(frame, 8);
        return frame;
    }

    /// <summary>Memory-only peers a, b and c of <see cref="ThreeNodeMap"/>, registered on the transport.</summary>
    internal static Dictionary<string, GraphRaftPeerRuntime> RaftPeers(GraphRaftInProcessTransport transport) =>
        new[] { "a", "b", "c" }.ToDictionary(id => id, id =>
        {
            var peer = Ok(GraphRaftPeerRuntime.TryCreate(ThreeNodeMap(id)));
            transport.Register(peer);
            return peer;
        });

    /// <summary>
    /// Nodes a, b and c of <see cref="ThreeNodeMap"/>, each a memory-only peer and a database
    /// under <paramref name="root"/>, joined by a composite handler registered on the transport.
    /// </summary>
    internal static Dictionary<string, ClusterNode> InProcessCluster(GraphRaftInProcessTransport transport, string root)
    {
        var nodes = new Dictionary<string, ClusterNode>();
        foreach (var id in new[] { "a", "b", "c" })
        {
            var map = ThreeNodeMap(id);
            var peer = Ok(GraphRaftPeerRuntime.TryCreate(map));
            var database = Ok(GraphDatabase.TryOpen(new LocalFileAccessPort(), Path.Combine(root, id), map, transport));
            Ok(database.TryAttachPeer(peer));
            var handler = new GraphCompositeRpcHandler(peer, database);
            transport.Register(handler);
            nodes[id] = new ClusterNode(peer, database, handler);
        }

        return nodes;
    }
}

internal sealed record ClusterNode(GraphRaftPeerRuntime Peer, GraphDatabase Database, GraphCompositeRpcHandler Handler);

/// <summary>A new folder under the system temp folder, deleted on dispose.</summary>
internal sealed class TempFolder : IDisposable
{
    internal string Path { get; } = Directory.CreateTempSubdirectory("pelranor-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
