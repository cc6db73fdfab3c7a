/*
 * Starts the app in order: logging first, then an early exit if the executable-name step handles
 * the launch, then single-instance gating, and finally the WinUI application on a thread with a
 * dispatcher-backed synchronization context.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using SPTModManager.Services;

namespace SPTModManager;

public static class Program
{
    [STAThread]
    private static void Main()
    {
        AppLog.Initialize();
        if (ExecutableNameNormalizationService.HandleBeforeUi())
            return;

        // A second launch only asks the running one to come to the front.
        using var singleInstance = new SingleInstanceService(AppIdentity.ProductName);
        if (!singleInstance.TryBecomePrimary())
        {
            singleInstance.RequestActivation();
            return;
        }
        singleInstance.StartListening();

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // With this context installed, awaits in App code resume on the UI thread.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App(singleInstance);
        });
    }
}
