namespace MelsaRa.ShutUp10.Service.Lib.Security;

/// <summary>
/// Facts about the machine the service runs on.
/// </summary>
public static class Env
{
    public static string MachineName => Environment.MachineName;
}
