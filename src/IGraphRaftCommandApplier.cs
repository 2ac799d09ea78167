using Robotico.Result;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Bridges Raft committed command delivery to partition <see cref="Storage.GraphPartitionStore"/> instances.</summary>
public interface IGraphRaftCommandApplier
{
    /// <summary>Apply committed Raft log tail on this process's local store replica when the node may apply state.</summary>
    Result TryApplyRaftCommittedCommands(GraphPartitionId partitionId);
}
