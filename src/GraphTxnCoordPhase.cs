namespace PelraNor.Cluster;

/// <summary>Coarse coordinator lifecycle tracked alongside <see cref="GraphTxnCoordMode"/>.</summary>
public enum GraphTxnCoordPhase : byte
{
    /// <summary>
    /// Open is zero, so a default-initialized entry starts as Open.
    /// </summary>
    Open = 0,
    Prepared = 1
}
