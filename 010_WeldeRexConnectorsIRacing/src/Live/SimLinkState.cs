namespace WeldeRex.Connectors.IRacing.Live;

/// <summary>Estado del enlace con el simulador.</summary>
public enum SimLinkState
{
    /// <summary>Sin iRacing o visor apagado. Esperando.</summary>
    Idle,
    /// <summary>Esperando a iRacing (proceso detectado, sesión aún no activa) o reconectando tras un corte.</summary>
    Waiting,
    /// <summary>iRacing corriendo pero fuera de un evento.</summary>
    NotInSession,
    /// <summary>Enlace activo y leyendo datos.</summary>
    Connected,
}
