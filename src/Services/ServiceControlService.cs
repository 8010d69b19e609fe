using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace VisualNavigator.Services;

/// <summary>
/// Restarts the program's own Windows service: the host stops with a failure exit code, and the
/// service manager's recovery settings start it again. Not available when not running as a service.
/// </summary>
public class ServiceControlService(IHostApplicationLifetime lifetime)
{
    public bool CanRestart { get; } = WindowsServiceHelpers.IsWindowsService();

    public void RequestRestart()
    {
        if (!CanRestart)
            throw new InvalidOperationException(
                "Visual Navigator is not running as a Windows service here. Restart it by hand to apply the change.");
        // A non-zero exit code makes the service manager treat the stop as a failure and restart it.
        Environment.ExitCode = 1;
        lifetime.StopApplication();
    }
}
