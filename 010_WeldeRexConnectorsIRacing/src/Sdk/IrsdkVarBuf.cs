namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>One swap slot: a tick counter and where its values begin inside the telemetry region.</summary>
public sealed record IrsdkVarBuf(int TickCount, int BufOffset);
