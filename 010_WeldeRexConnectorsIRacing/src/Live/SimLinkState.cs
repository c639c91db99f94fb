namespace WeldeRex.Connectors.IRacing.Live;

/// <summary>Estado del enlace con el simulador.</summary>
public enum SimLinkState
{
    /// <summary>Sin iRacing o visor apagado. Esperando.</summary>
    Idle,
    /// <summary>The same as Idle: no sim link running.</summary>
    Off = Idle,
    /// <summary>Esperando a iRacing (proceso detectado, sesión aún no activa) o reconectando tras un corte.</summary>
    Waiting,
    /// <summary>The sim's memory is open and the link is reading its first header and session.</summary>
    Connecting,
    /// <summary>iRacing corriendo pero fuera de un evento.</summary>
    NotInSession,
    /// <summary>The same as NotInSession: the sim is running but sends no session data yet.</summary>
    Detected = NotInSession,
    /// <summary>Enlace activo y leyendo datos.</summary>
    Connected,
}
