using Microsoft.UI.Xaml;
using SPTModManager.Services;

namespace SPTModManager;

public sealed partial class App : Application
{
    private readonly SingleInstanceService _singleInstance;

    public App(SingleInstanceService singleInstance)
    {
        _singleInstance = singleInstance;
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var window = new MainWindow();
        // Activation requests passed on by the single-instance service bring this existing window
        // to the front.
        _singleInstance.ActivationRequested += (_, _) => window.BringToFront();
        window.Activate();
    }
}
