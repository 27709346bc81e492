/*
 * Home screen control that mirrors shared application state. It rebuilds its labels, two
 * latest-content rows and loading indicator from the store whenever a listed store property
 * changes or the control is attached to the visual tree. Section buttons hand navigation to the
 * store asynchronously, and the settings button reuses a visible settings window instead of
 * opening another.
 */
using System;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using NorviLia.Services;

namespace NorviLia.Views;

public partial class HomeView : UserControl
{
    private SettingsWindow? _settings;
    private AppStore Store => App.Store;

    public HomeView()
    {
        InitializeComponent();
        // Any property name not listed here is ignored, so other store changes do not redraw the
        // view.
        Store.PropertyChanged += (_, e) => { switch (e.PropertyName) {
            case nameof(Store.LatestMovies): case nameof(Store.LatestSeries):
            case nameof(Store.LoadingHome): case nameof(Store.IsTrial):
            case nameof(Store.ExpireDate): case nameof(Store.ExpiryText):
            case nameof(Store.Words): Refresh(); break; } };
        // The constructor only subscribes, so the first fill happens when the control is attached.
        AttachedToVisualTree += (_, _) => Refresh();
    }

    private void Refresh()
    {
        Expiry.Text = Store.ExpiryText;
        LblLive.Text = Store.T("live_tv", "Live TV");
        LblMovies.Text = Store.T("movies", "Movies");
        LblSeries.Text = Store.T("tv_shows", "TV Shows");
        LblSettings.Text = Store.T("settings", "Settings");
        LblLatestMovies.Text = Store.T("latest_movies", "Latest Movies");
        LblLatestSeries.Text = Store.T("latest_tv_shows", "Latest TV Shows");
        MoviesRow.SetItems(Store.LatestMovies, Store.LoadingHome);
        SeriesRow.SetItems(Store.LatestSeries, Store.LoadingHome);
        // The spinner shows only while loading with both lists empty. Once either list has items,
        // it hides even if loading continues.
        Loading.IsVisible = Store.LoadingHome && Store.LatestMovies.Count == 0 && Store.LatestSeries.Count == 0;
    }

    private async void OnLive(object? s, RoutedEventArgs e) => await Store.OpenSectionAsync(Section.Live);
    private async void OnMovies(object? s, RoutedEventArgs e) => await Store.OpenSectionAsync(Section.Movies);
    private async void OnSeries(object? s, RoutedEventArgs e) => await Store.OpenSectionAsync(Section.Series);
    private void OnSettings(object? s, RoutedEventArgs e)
    {
        if (_settings is { IsVisible: true }) { _settings.Activate(); return; }
        _settings = new SettingsWindow();
        // Clearing the field on close lets the next click create a fresh window.
        _settings.Closed += (_, _) => _settings = null;
        // With an owning window the settings open as a dialog. Otherwise they open as a standalone
        // window.
        if (TopLevel.GetTopLevel(this) is Window owner) _settings.ShowDialog(owner);
        else _settings.Show();
    }
}
