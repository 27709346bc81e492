/*
 * Shows the store's current DetailItem: title and poster, a list of metadata rows, trailer, play
 * and favorite buttons, the plot, and for series a row of season chips with episode cards. It does
 * not use bindings; it listens to AppStore property and favorite events and rebuilds its controls
 * by hand. Refresh redraws the whole page, RefreshSeasons redraws only the season and episode
 * area, and RefreshFav updates only the favorite button. The button handlers pass the remembered
 * _item back to the store.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NorviLia.Model;
using NorviLia.Services;

namespace NorviLia.Views;

public partial class DetailView : UserControl
{
    /// <summary>
    /// The item last drawn. It is compared by reference, so the title and poster are rebuilt only
    /// when the store switches to a different object.
    /// </summary>
    private MediaItem? _item;
    private AppStore Store => App.Store;

    public DetailView()
    {
        InitializeComponent();
        Store.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "DetailItem" || e.PropertyName == "VodInfo" ||
                e.PropertyName == "Seasons" || e.PropertyName == "LoadingDetail" ||
                e.PropertyName == "Episodes")
                Refresh();
            // Changes to the season choice or the playing episode redraw only the season area, not
            // the whole page.
            if (e.PropertyName == "SelectedSeason" || e.PropertyName == "NowPlayingEpisode")
                RefreshSeasons();
        };
        Store.FavoritesChanged += RefreshFav;
        // Also redraws when the view is attached, so it shows the current DetailItem even if no
        // property change arrives.
        AttachedToVisualTree += (_, _) => Refresh();
    }

    private void Refresh()
    {
        var it = Store.DetailItem;
        if (it == null) return;
        if (!ReferenceEquals(_item, it))
        {
            _item = it;
            Title.Text = it.Name;
            PosterHost.Children.Clear();
            PosterHost.Children.Add(Cards.Artwork(it.Icon, 220, 300, 14, "mdi-movie-open-outline"));
        }
        Loading.IsVisible = Store.LoadingDetail;

        var v = Store.VodInfo;
        var isMovie = it.Kind == MediaKind.Movie;
        // For movies, trailer, plot, cast and director come from VodInfo and stay empty until it
        // arrives. Series use the item's own fields. Age and length always come from VodInfo.
        string trailer = !isMovie ? it.Trailer : (v?.Trailer ?? "");
        string plot = !isMovie ? it.Plot : (v?.Plot ?? "");
        string cast = !isMovie ? it.Cast : (v?.Cast ?? "");
        string director = !isMovie ? it.Director : (v?.Director ?? "");
        string age = v?.Age ?? "";
        string runtime = v?.Runtime ?? "";
        string release = "";
        // Series use their own ReleaseDate. A movie with AddedTs above zero shows that Unix time
        // as a local yyyy.MM.dd date. A movie with AddedTs 0 falls back to VodInfo.ReleaseDate.
        if (!isMovie) release = it.ReleaseDate;
        else if (it.AddedTs > 0)
            release = DateTimeOffset.FromUnixTimeSeconds((long)it.AddedTs).ToLocalTime()
                .ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
        else release = v?.ReleaseDate ?? "";

        Meta.Children.Clear();
        MetaRow("Release date", release);
        var stars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stars.Children.Add(Cards.Stars(it.Rating5));
        // The stars are always added, but the number beside them appears only when the rating is
        // above zero.
        if (it.Rating5 > 0)
        {
            stars.Children.Add(new TextBlock
            {
                Text = it.Rating5.ToString("0.0", CultureInfo.InvariantCulture), FontSize = 13,
                Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center
            });
        }
        Meta.Children.Add(stars);
        MetaRow("Director", director);
        MetaRow("Age", age);
        MetaRow("Length", runtime);
        if (!isMovie) MetaRow("Genre", it.Genre);
        MetaRow("Cast", cast);

        TrailerBtn.IsVisible = !string.IsNullOrEmpty(trailer);
        // The Tag holds the trailer link that OnTrailer reads later.
        TrailerBtn.Tag = trailer;
        PlayBtn.IsVisible = isMovie;
        RefreshFav();

        Plot.Text = plot;
        Plot.IsVisible = !string.IsNullOrEmpty(plot);

        SeriesSection.IsVisible = !isMovie;
        if (!isMovie) RefreshSeasons();
    }

    /// <summary>
    /// Empty values add no row, so missing fields leave no blank label. The label sits in a fixed
    /// 100-pixel column and the value wraps in the rest.
    /// </summary>
    private void MetaRow(string label, string value)
    {
        if (string.IsNullOrEmpty(value)) return;
        var grid = new Grid { ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("100,*"),
                              ColumnSpacing = 8 };
        grid.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, FontWeight = FontWeight.SemiBold,
            Classes = { "amber" }, VerticalAlignment = VerticalAlignment.Top
        });
        var vb = new TextBlock { Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(vb, 1);
        grid.Children.Add(vb);
        Meta.Children.Add(grid);
    }

    private void RefreshFav()
    {
        if (_item == null) return;
        bool fav = Store.IsFavorite(_item);
        FavIcon.Value = fav ? "mdi-star" : "mdi-star-outline";
        FavText.Text = fav ? "Remove Favorite" : "Add to Favorite";
    }

    private void RefreshSeasons()
    {
        if (_item == null || _item.Kind != MediaKind.Series) return;
        // "No episodes" shows only after loading has finished with no seasons, so it does not
        // flash while data is still loading.
        bool empty = Store.Seasons.Count == 0 && !Store.LoadingDetail;
        NoEpisodes.IsVisible = empty;
        SeasonsTitle.IsVisible = !empty;

        SeasonChips.Children.Clear();
        foreach (var season in Store.Seasons)
        {
            var chip = new Border { Classes = { "chip" } };
            // The selected chip is found by comparing Ids, not object references.
            if (Store.SelectedSeason?.Id == season.Id) chip.Classes.Add("on");
            chip.Child = new TextBlock { Text = season.Name, FontSize = 13 };
            var btn = new Button { Content = chip, Classes = { "plain" } };
            btn.Click += (_, _) => Store.SelectedSeason = season;
            SeasonChips.Children.Add(btn);
        }

        EpisodeGrid.Children.Clear();
        foreach (var ep in Store.SeasonEpisodes)
        {
            // The episode now playing is marked by comparing Ids. Clicking a card plays that
            // episode together with its series item.
            var card = Cards.EpisodeCard(ep, Store.NowPlayingEpisode?.Id == ep.Id,
                () => Store.PlayEpisode(ep, _item));
            card.Margin = new Thickness(0, 0, 12, 12);
            EpisodeGrid.Children.Add(card);
        }
    }

    private void OnBack(object? s, RoutedEventArgs e) => Store.CloseDetail();
    private void OnTrailer(object? s, RoutedEventArgs e)
        => AppStore.OpenTrailer(TrailerBtn.Tag as string ?? "");
    private async void OnPlay(object? s, RoutedEventArgs e)
    { if (_item != null) await Store.PlayAsync(_item); }
    private void OnFav(object? s, RoutedEventArgs e) { if (_item != null) Store.ToggleFavorite(_item); }
}
