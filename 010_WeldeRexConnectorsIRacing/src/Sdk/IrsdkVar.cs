namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>One telemetry variable as its 144-byte var header describes it: type, offset in the
/// buffer, element count, whether the count is a time series, and its name, description and unit.</summary>
public sealed record IrsdkVar(IrsdkVarType Type, int Offset, int Count, bool CountAsTime, string Name, string Desc, string Unit);
