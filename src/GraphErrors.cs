/*
 * Builds the errors PelraNor returns. Each factory wraps the caller's message in a SimpleError
 * with its own fixed code and the default Error severity, so callers and tests tell failures apart
 * by the Code string alone.
 */
using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>Errors of the PelraNor layers, each under a stable code.</summary>
public static class GraphErrors
{
    public static IError Txn(string message) => new SimpleError(message, "MGR_TXN");

    public static IError TxnCoord(string message) => new SimpleError(message, "MGR_TXN_COORD");

    public static IError Raft(string message) => new SimpleError(message, "MGR_RAFT");

    public static IError RaftLog(string message) => new SimpleError(message, "MGR_RAFT_LOG");

    public static IError RaftRpc(string message) => new SimpleError(message, "MGR_RAFT_RPC");

    public static IError Partition(string message) => new SimpleError(message, "MGR_PARTITION");

    public static IError Cluster(string message) => new SimpleError(message, "MGR_CLUSTER");

    public static IError Path(string message) => new SimpleError(message, "MGR_PATH");
}
