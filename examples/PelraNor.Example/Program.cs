// Starts three nodes on loopback, commits one transaction from node a, prints what every node reads,
// then lets node c campaign for partition 0 and prints each node's view of that partition.
// Usage: PelraNor.Example [data folder] [vertexId=text ...]
using System.Collections.Immutable;
using System.Net;
using System.Text;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Database;
using PelraNor.Topology;
using Robotico.Result;

// The first argument names the data folder; without one a fresh temporary folder is made, and
// CreateDirectory does nothing if the folder already exists.
var data = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("pelranor-example-").FullName;
Directory.CreateDirectory(data);
// Each remaining argument is split at its first '=' only, so "7=a=b" gives vertex 7 with text
// "a=b"; with no extra arguments the two default pairs are used.
var pairs = (args.Length > 1 ? args[1..] : ["0=alice", "1=bob"])
    .Select(pair => pair.Split('=', 2))
    .Select(parts => (VertexId: ulong.Parse(parts[0]), Text: parts[1]))
    .ToList();

var files = new LocalFileAccessPort();
// Each of the two partitions has one replica on every node, with the flag set for node a on
// partition 0 and node b on partition 1.
ImmutableArray<GraphPartitionReplica> replicas =
[
    new(new GraphPartitionId(0), new GraphNodeId("a"), true),
    new(new GraphPartitionId(0), new GraphNodeId("b"), false),
    new(new GraphPartitionId(0), new GraphNodeId("c"), false),
    new(new GraphPartitionId(1), new GraphNodeId("b"), true),
    new(new GraphPartitionId(1), new GraphNodeId("c"), false),
    new(new GraphPartitionId(1), new GraphNodeId("a"), false),
];
var nodes = new List<(string Id, GraphRaftPeerRuntime Peer, GraphDatabase Database, GraphRaftTcpListener Listener)>();
try
{
    foreach (var id in new[] { "a", "b", "c" })
    {
        // Every node builds its own partition map from the same replica list, passing its own id.
        var map = Ok(GraphPartitionMap.TryCreateFromReplicas(replicas, id, 3));
        var peer = Ok(GraphRaftPeerRuntime.TryCreate(map, files, Path.Combine(data, id, "raft")));
        var database = Ok(GraphDatabase.TryOpen(files, Path.Combine(data, id), map));
        Check(database.TryAttachPeer(peer));
        // Port 0 lets the operating system pick a free loopback port; the real endpoint is read
        // back through LocalEndpoint once all listeners are up.
        var listener = Ok(GraphRaftTcpListener.TryStart(
            new IPEndPoint(IPAddress.Loopback, 0),
            new GraphCompositeRpcHandler(peer, database)));
        nodes.Add((id, peer, database, listener));
    }

    // The endpoint map can only be built after every listener has started and its port is known,
    // so the transport is attached in a second loop.
    var endpoints = Ok(GraphRaftTcpEndpointMap.TryCreate(
        [.. nodes.Select(node => (new GraphNodeId(node.Id), node.Listener.LocalEndpoint))]));
    var transport = Ok(GraphRaftTcpTransport.TryCreate(endpoints));
    foreach (var node in nodes)
    {
        node.Database.AttachTransport(transport);
    }

    // Node a coordinates the transaction.
    var coordinator = nodes[0].Database;
    Ok(coordinator.TryBeginTxn());
    foreach (var (vertexId, text) in pairs)
    {
        Check(coordinator.TryPutVertex(vertexId, Encoding.UTF8.GetBytes(text)));
    }

    // Prepare has to succeed first, because TryCommitTxn refuses a transaction that has not
    // reached the prepared phase.
    Check(coordinator.TryPrepareTxn());
    Check(coordinator.TryCommitTxn());
    foreach (var node in nodes)
    {
        // A failed read prints the error code instead of the text, so a node that has not applied
        // the vertex still gets a line.
        var reads = pairs.Select(pair => node.Database.TryGetVertex(pair.VertexId).IsSuccess(out var bytes, out var error)
            ? $"{pair.VertexId}={Encoding.UTF8.GetString(bytes)}"
            : $"{pair.VertexId}: {error!.Code}");
        Console.WriteLine($"{node.Id}: {string.Join(' ', reads)}");
    }

    Check(nodes[2].Peer.TryCampaign(new GraphPartitionId(0), transport));
    foreach (var node in nodes)
    {
        var state = Ok(node.Peer.State.TryGetPartitionState(new GraphPartitionId(0)));
        Console.WriteLine($"{node.Id}: partition 0 leader {state.LeaderId?.Value ?? "none"} term {state.Term}");
    }

    return 0;
}
catch (ResultFailure failure)
{
    Console.Error.WriteLine(failure.Message);
    return 1;
}
finally
{
    // Runs on both success and failure; only listeners that actually started were added to nodes.
    foreach (var node in nodes)
    {
        node.Listener.Dispose();
    }
}

// Unwraps a successful Result, or throws ResultFailure carrying the error's code and message.
static T Ok<T>(Result<T> result) =>
    result.IsSuccess(out var value, out var error) ? value : throw new ResultFailure($"{error.Code}: {error.Message}");

// Same as Ok for a Result without a value.
static void Check(Result result)
{
    if (result.IsError(out var error))
    {
        throw new ResultFailure($"{error.Code}: {error.Message}");
    }
}

/// <summary>Ends the example with the failed result's code and message.</summary>
sealed class ResultFailure(string message) : Exception(message);
