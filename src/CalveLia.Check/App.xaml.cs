/*
 * Starts the WinUI app: on launch it opens a single window showing MainPage and activates it.
 */
using Microsoft.UI.Xaml;

namespace CalveLia;

public partial class App : Application
{
    private Window? window;

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        window = new Window { Content = new MainPage() };
        window.Activate();
    }
}
