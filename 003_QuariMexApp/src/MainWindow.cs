/*
 * Brings the window back into view whenever its bound MainViewModel raises CommandFailure,
 * tracking that view model through DataContext changes so only the current one stays subscribed,
 * and dropping the subscription when the window closes.
 */
using System.Windows;

namespace QuariMex.App;

public partial class MainWindow : Window
{
    private MainViewModel? failureSource;

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += (_, e) => ObserveFailures(e.NewValue as MainViewModel);
        Closed += (_, _) => ObserveFailures(null);
    }

    private void ObserveFailures(MainViewModel? next)
    {
        if (failureSource is not null)
            failureSource.CommandFailure -= ShowCommandFailure;

        failureSource = next;

        if (failureSource is not null)
            failureSource.CommandFailure += ShowCommandFailure;
    }

    private void ShowCommandFailure()
    {
        // Already on screen and not minimized, so there is nothing to restore.
        if (IsVisible && WindowState != WindowState.Minimized)
            return;

        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }
}
