/*
 * Mirrors a shared AppStore on a device-check screen, redrawing its labels and button visibility
 * whenever one of a fixed set of store properties changes. It starts the store's status check when
 * first shown, and its buttons forward to store actions: going home, browsing, activation,
 * retrying, or a demo or manual connection.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using NorviLia.Services;

namespace NorviLia.Views;

public partial class CheckView : UserControl
{
    private static AppStore Store => App.Store;
    /// <summary>
    /// Makes Boot start StartAsync at most once per view instance, even if the control is attached
    /// to the visual tree again.
    /// </summary>
    private bool _started;

    public CheckView()
    {
        InitializeComponent();
        // Refresh rereads every shown value from the store, so any listed change redraws the whole
        // screen.
        Store.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(AppStore.Playlist) or nameof(AppStore.StatusLoaded) or nameof(AppStore.ConnectError) or nameof(AppStore.IsTrial) or nameof(AppStore.ExpireDate) or nameof(AppStore.Connecting) or nameof(AppStore.CheckCanGoBack) or nameof(AppStore.Phase)) Refresh(); };
        AttachedToVisualTree += (_, _) => { Refresh(); Boot(); };
    }

    private async void Boot()
    {
        // Also skips the start when status has already loaded before this view appeared.
        if (_started || Store.StatusLoaded) return;
        _started = true;
        await Store.StartAsync();
        Refresh();
    }

    private void Refresh()
    {
        MacText.Text = Store.Mac;
        StatusText.Text = Store.CheckStatusText;
        BackBtn.IsVisible = Store.CheckCanGoBack;
        StartBtn.IsVisible = Store.Playlist != null;
        // Needs loaded status and a registered device, and is hidden when IsTrial equals 2.
        PayBtn.IsVisible = Store.StatusLoaded && Store.IsTrial != 2 && Store.Registered;
        AgainBtn.IsVisible = Store.StatusLoaded && !Store.Registered && Store.Playlist == null;
        Spinner.IsVisible = !Store.StatusLoaded && Store.Playlist == null;
        ConnectError.Text = Store.ConnectError ?? "";
        ConnectError.IsVisible = !string.IsNullOrEmpty(Store.ConnectError);
        ConnectBtn.IsEnabled = !Store.Connecting;
    }

    private void OnBack(object? s, RoutedEventArgs e) { Store.CheckCanGoBack = false; Store.GoHome(); }
    private async void OnStart(object? s, RoutedEventArgs e) => await Store.EnterBrowseAsync();
    private void OnPay(object? s, RoutedEventArgs e) => Store.OpenActivate();
    /// <summary>
    /// Shows the spinner during the retry; the Refresh after the await sets it again from store
    /// state.
    /// </summary>
    private async void OnAgain(object? s, RoutedEventArgs e) { Spinner.IsVisible = true; await Store.StartAsync(); Refresh(); }

    private async void OnDemo(object? s, RoutedEventArgs e)
    {
        await Store.ConnectDemoAsync();
        // ConnectError sits in the manual panel, so a failed demo opens it to show the error.
        if (Store.ConnectError != null && !Manual.IsVisible) OnToggleManual(s, e);
    }

    private void OnToggleManual(object? s, RoutedEventArgs e)
    {
        Manual.IsVisible = !Manual.IsVisible;
        ManualToggleText.Text = Manual.IsVisible ? "Hide" : "Connect a playlist manually";
        if (Manual.IsVisible) HostBox.Focus();
    }

    private async void OnConnect(object? s, RoutedEventArgs e)
    {
        // A blank host does nothing, while a missing user or password is sent as an empty string.
        if (string.IsNullOrWhiteSpace(HostBox.Text)) return;
        await Store.ConnectManualAsync(HostBox.Text ?? "", UserBox.Text ?? "", PassBox.Text ?? "");
    }
}
