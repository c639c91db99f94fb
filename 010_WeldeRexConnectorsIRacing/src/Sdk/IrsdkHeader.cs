namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>The SDK's 112-byte header, in its own order: version, status, tick rate, session-info
/// update count, length and offset, variable count and var-header offset, buffer count and length,
/// then the swap slots.</summary>
public sealed record IrsdkHeader(
    int Ver,
    int Status,
    int TickRate,
    int SessionInfoUpdate,
    int SessionInfoLen,
    int SessionInfoOffset,
    int NumVars,
    int VarHeaderOffset,
    int NumBuf,
    int BufLen,
    IrsdkVarBuf[] VarBufs);
