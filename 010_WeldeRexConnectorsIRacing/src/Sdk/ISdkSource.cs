namespace WeldeRex.Connectors.IRacing.Sdk;

/// <summary>
/// Fuente de datos IRSDK: el enlace vivo (simulador en ejecución) o la reproducción de un .ibt.
/// </summary>
public interface ISdkSource : IDisposable
{
    bool IsOpen { get; }
    bool TryOpen();
    void Close();
    /// <summary>Devuelve true si llegaron datos frescos antes del tiempo de espera.</summary>
    bool WaitForData(int timeoutMs);
    /// <summary>
    /// The header from this call is passed to the other reads so that they decode against the same
    /// layout.
    /// </summary>
    IrsdkHeader ReadHeader();
    /// <summary>Definición completa de variables.</summary>
    IReadOnlyList<IrsdkVar> ReadVars(IrsdkHeader h);
    string ReadSessionInfo(IrsdkHeader h);
    /// <summary>Copia el buffer de telemetría más reciente en <paramref name="dest"/>.</summary>
    bool TryReadLatest(IrsdkHeader h, byte[] dest, out int tick);
}

/// <summary>
/// Numeric values are also accepted as type names in the header JSON, so they must not change.
/// </summary>
public enum IrsdkVarType
{
    Char = 0, Bool = 1, Int = 2, BitField = 3, Float = 4, Double = 5,
}
