/*
 * Starts the shared services (database and sync worker) once WPF startup has run, and stops the
 * sync worker before the application exits.
 */
using System.Windows;
using WooDesktop.Core;

namespace WooDesktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppServices.Bootstrap();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppServices.Shutdown();
        base.OnExit(e);
    }
}
