namespace PelraNor.Wal;

/// <summary>Kind of a WAL payload frame.</summary>
public enum GraphWalPayloadKind : ushort
{
    /// <summary>Payload is the vertex id (u64, little-endian) followed by the vertex's bytes.</summary>
    VertexPut = 1,
}
