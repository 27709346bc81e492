/*
 * Builds and refreshes the Live, catch-up and grid panes of SectionView from Store state. On the
 * Live pane, RefreshChannels builds the channel rows and SyncChannelSelection mirrors the playing
 * channel into the list. A user's pick flows through OnChannelSelected to Store.PlayAsync, and the
 * _syncing flag keeps selection changes made in code from feeding back into playback.
 * RefreshLivePlayer creates a PlayerController lazily, wires it to LiveVideo and replays only when
 * the URL changes; StopLive undoes that wiring and resets the player fields. The catch-up pane
 * swaps places with the channel pane, and the grid adds cards in GridPage-sized batches as
 * scrolling nears the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;
using NorviLia.Model;
using NorviLia.Player;
using NorviLia.Services;

namespace NorviLia.Views;

/// <summary>
/// One screen per nav section, all driven by the shared <see cref="Store"/>.
/// </summary>
public partial class SectionView : UserControl, IKeyForwardTarget
{
    // ------------------ Live ------------------

    private void RefreshChannels(bool force = false)
    {
        // Channel rows exist only on the Live pane; RefreshGrid covers every other section.
        if (Store.Section != Section.Live)
        {
            return;
        }
        // The spinner and empty-state flags are set before the identity check, so a change in
        // loading state still shows even when the list instance is the same.
        ChannelSpinner.IsVisible = Store.LoadingItems;
        var items = Store.FilteredItems;
        ChannelEmpty.IsVisible = !Store.LoadingItems && items.Count == 0;

        // When the filtered list is the SAME instance as last run, no
        // channel, no favourite, and not the selection changed, so
        // rebuilding the rows would be pure cost. Identity works because
        // FilteredItems caches its result until something can change it.
        if (!force && ReferenceEquals(_channels, items))
        {
            return;
        }

        _channels = items;
        var favs = Store.Favorites(Section.Live);
        // Replacing ItemsSource can raise SelectionChanged; the flag makes OnChannelSelected
        // ignore it. SyncChannelSelection then restores the row of whatever is playing.
        _syncing = true;
        // A row shows the item's own Num when it is positive, otherwise its 1-based position: the
        // third item with Num 0 shows 3.
        ChannelList.ItemsSource = items
            .Select((item, i) => ChannelRow(item, item.Num > 0 ? item.Num : i + 1, favs.Contains(item.Id)))
            .ToList();
        _syncing = false;
        SyncChannelSelection();

    }

    /// <summary>
    /// Builds one row with five columns: a 28px right-aligned number, the logo, the name filling
    /// the remaining width, then optional archive and favourite icons. The Tag carries the item,
    /// and the transparent background lets the row's empty areas receive pointer input.
    /// </summary>
    private static Avalonia.Controls.Control ChannelRow(MediaItem item, int index, bool favorite)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("28,Auto,*,Auto,Auto"), ColumnSpacing = 8 };
        var num = new TextBlock { Text = index.ToString(), FontSize = 11 };
        num.Classes.Add("dim");
        num.HorizontalAlignment = HorizontalAlignment.Right;
        num.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(num);

        var logo = Cards.Artwork(item.Icon, 30, 30, 5, "mdi-television", true);
        Grid.SetColumn(logo, 1);
        grid.Children.Add(logo);

        var name = new TextBlock { Text = item.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 2);
        grid.Children.Add(name);

        // When there is no archive or favourite, its Auto column stays empty.
        if (item.TvArchive)
        {
            var arc = new Icon { Value = "mdi-history", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            arc.Classes.Add("dim");
            Grid.SetColumn(arc, 3);
            grid.Children.Add(arc);
        }
        if (favorite)
        {
            var star = new Icon { Value = "mdi-star", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            star.Classes.Add("amber");
            Grid.SetColumn(star, 4);
            grid.Children.Add(star);
        }

        return new Border { Child = grid, Tag = item, Background = Brushes.Transparent };
    }

    private void SyncChannelSelection()
    {
        if (Store.Section != Section.Live)
        {
            return;
        }
        // Only a live item counts. Anything else gives -1, which clears the selection.
        var playing = Store.NowPlaying?.Kind == MediaKind.Live ? Store.NowPlaying.Id : null;
        var index = playing == null ? -1 : _channels.FindIndex(c => c.Id == playing);
        // Skips the redundant set and scroll when the list already matches.
        if (ChannelList.SelectedIndex == index)
        {
            return;
        }
        // Guarded so that selecting the playing channel from code does not start playback again.
        _syncing = true;
        ChannelList.SelectedIndex = index;
        _syncing = false;
        if (index >= 0)
        {
            ChannelList.ScrollIntoView(index);
        }
    }

    private async void OnChannelSelected(object? s, SelectionChangedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }
        var index = ChannelList.SelectedIndex;
        // Rejects the -1 left after clearing and any index beyond the current list.
        if (index < 0 || index >= _channels.Count)
        {
            return;
        }
        var item = _channels[index];
        // Reselecting the current channel is ignored unless catch-up is playing; in that case the
        // selection goes back to the live stream.
        if (Store.NowPlaying?.Id == item.Id && !Store.IsCatchupPlayback)
        {
            return;
        }
        await Store.PlayAsync(item);
    }

    public void StepChannel(int delta)
    {
        if (Store.Section != Section.Live || _channels.Count == 0)
        {
            return;
        }
        // Not guarded by _syncing, so the new index reaches OnChannelSelected and plays that
        // channel. From no selection (-1), both -1 and +1 clamp to 0; at the last row, +1 stays
        // put.
        var next = Math.Clamp(ChannelList.SelectedIndex + delta, 0, _channels.Count - 1);
        ChannelList.SelectedIndex = next;
    }

    private void RefreshLivePlayer()
    {
        if (Store.Section != Section.Live)
        {
            return;
        }
        var url = Store.NowPlayingUrl;
        // Catch-up playback counts as not live, so it tears down this player.
        var playingLive = url != null && Store.NowPlaying?.Kind == MediaKind.Live && !Store.IsCatchupPlayback;
        LiveTitle.Text = string.IsNullOrEmpty(Store.NowPlayingTitle) ? " " : Store.NowPlayingTitle;

        if (!playingLive)
        {
            StopLive();
            // The placeholder shows only when nothing plays at all; other playback leaves it
            // hidden.
            NoChannel.IsVisible = url == null;
            return;
        }
        NoChannel.IsVisible = false;
        LiveVideo.IsVisible = true;

        // Created on the first live play, and again after StopLive has disposed it.
        if (_live == null)
        {
            try
            {
                _live = new PlayerController();
            }
            catch (Exception ex)
            {
                // On failure, _live stays null, so the next refresh tries again.
                Console.Error.WriteLine("[player] init failed: " + ex);
                NoChannel.IsVisible = true;
                return;
            }
            _liveOverlay = new PlayerOverlay(_live, "Couldn't play this channel", null);
            LiveVideo.Attach(_live.Player);
            LiveVideo.FrameArrived += _live.OnFrame;
            // Inserted at index 0, so the overlay sits beneath any other overlay children.
            LiveVideo.Overlay.Children.Insert(0, _liveOverlay);
        }

        // Only reload when the channel changed — the status poll re-raises
        // every few seconds, and replaying on each would restart the stream.
        if (_liveUrl != url)
        {
            _liveUrl = url;
            // url is non-null here because playingLive required it.
            _live.Play(url!, false);
        }
    }

    private void StopLive()
    {
        if (_live == null)
        {
            return;
        }
        // The frame handler is unhooked before Detach and Dispose, so no frame reaches a disposed
        // controller.
        LiveVideo.FrameArrived -= _live.OnFrame;
        LiveVideo.Detach();
        LiveVideo.IsVisible = false;
        if (_liveOverlay != null)
        {
            LiveVideo.Overlay.Children.Remove(_liveOverlay);
        }
        _live.Dispose();
        _live = null;
        // Clearing the URL makes the next live start play even if it is the same channel.
        _liveUrl = null;
        _liveOverlay = null;
    }

    /// <summary>
    /// Releases the live player before shutdown.
    /// </summary>
    public void ShutdownPlayer()
    {
        StopLive();
    }

    public void ToggleLivePlay() => _live?.TogglePlay();
    public void ToggleLiveMute() => _live?.ToggleMute();

    /// <summary>
    /// Only these four keys are consumed. Others return without setting Handled, so they keep
    /// routing.
    /// </summary>
    public void ForwardKey(Avalonia.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Avalonia.Input.Key.Space: ToggleLivePlay(); break;
            case Avalonia.Input.Key.M: ToggleLiveMute(); break;
            case Avalonia.Input.Key.Up: StepChannel(-1); break;
            case Avalonia.Input.Key.Down: StepChannel(1); break;
            default: return;
        }
        e.Handled = true;
    }

    private void RefreshLiveButtons()
    {
        var item = Store.NowPlaying;
        // The property pattern is also false when nothing is playing.
        var live = item is { Kind: MediaKind.Live };
        CatchupBtn.IsVisible = live && item!.TvArchive;
        FavBtn.IsVisible = live;
        if (live)
        {
            var fav = Store.IsFavorite(item!);
            FavIcon.Value = fav ? "mdi-star" : "mdi-star-outline";
            // Store.T takes a key and the English text used as its fallback.
            FavText.Text = Store.T(fav ? "remove_favorites" : "add_to_favorite", fav ? "Remove Favorite" : "Add Favorite");
            CatchupText.Text = Store.T("catch_up", "Catch Up");
        }
    }

    private void RefreshEpg()
    {
        // The rows are rebuilt from scratch on every call.
        EpgRows.Children.Clear();
        if (Store.EpgNowNext.Count == 0)
        {
            var none = new TextBlock { Text = "No programme info", FontSize = 11 };
            none.Classes.Add("dim");
            EpgRows.Children.Add(none);
            return;
        }
        // Shows at most three entries.
        foreach (var program in Store.EpgNowNext.Take(3))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var time = new TextBlock { Text = program.TimeRange, FontSize = 11 };
            time.Classes.Add("amber");
            row.Children.Add(time);
            var title = new TextBlock { Text = program.Title, FontSize = 11 };
            title.Classes.Add("dim");
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(title);
            EpgRows.Children.Add(row);
        }
    }

    private async void OnOpenCatchup(object? s, RoutedEventArgs e) => await Store.OpenCatchupAsync();
    private void OnCloseCatchup(object? s, RoutedEventArgs e) => Store.CloseCatchup();

    private void OnToggleFav(object? s, RoutedEventArgs e)
    {
        if (Store.NowPlaying is { } item)
        {
            Store.ToggleFavorite(item);
        }
    }

    private void OnHome(object? s, RoutedEventArgs e) => Store.GoHome();

    // Double-tapping the video toggles fullscreen.
    private void OnFullscreen(object? s, RoutedEventArgs e)
        => (TopLevel.GetTopLevel(this) as MainWindow)?.ToggleFullscreen();

    private void OnVideoDoubleTap(object? s, Avalonia.Input.TappedEventArgs e)
    {
        // Handled, so a double-tap on the overlay inside VideoHost does not toggle again there.
        e.Handled = true;
        (TopLevel.GetTopLevel(this) as MainWindow)?.ToggleFullscreen();
    }

    private void OnChannelSearchChanged(string text)
    {
        Store.SearchText = text;
    }

    private void OnGridSearchChanged(string text)
    {
        Store.SearchText = text;
    }

    private void OnChannelInfoElapsed(object? sender, EventArgs e)
    {
        HideChannelInfo();
    }

    /// <summary>
    /// Stats appear only when ShowStats is on and a live player exists.
    /// </summary>
    private void OnStatsTick(object? sender, EventArgs e)
    {
        StatsBox.IsVisible = Store.ShowStats && _live != null;
        if (StatsBox.IsVisible)
        {
            LiveVideo.SampleStats();
            // _live is non-null here because the visibility test required it.
            StatsText.Text = LiveVideo.Stats?.ToString() + $"  hw={_live!.Player.EnableHardwareDecoding}";
        }
    }

    private void OnLivePointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Pointer movement brings up the channel info only while _liveFull is set.
        if (_liveFull)
        {
            ShowChannelInfo();
        }
    }

    // -------------- Catch-up archive --------------

    private void RefreshCatchup()
    {
        // The catch-up pane and the channel list swap rather than layer, so
        // closing restores the scroll position and selection exactly.
        var open = Store.CatchupOpen;
        CatchupPane.IsVisible = open;
        ChannelPane.IsVisible = !open;
        if (!open)
        {
            return;
        }

        CatchupSpinner.IsVisible = Store.LoadingCatchup;
        CatchupEmpty.IsVisible = !Store.LoadingCatchup && Store.CatchupPrograms.Count == 0;

        DayChips.Children.Clear();
        foreach (var day in Store.CatchupDays)
        {
            var chip = new Border();
            chip.Classes.Add("chip");
            // The chip shows the last five characters of the day string; shorter strings show
            // whole.
            chip.Child = new TextBlock { Text = day.Length >= 5 ? day[^5..] : day, FontSize = 11 };
            if (day == Store.SelectedCatchupDay)
            {
                chip.Classes.Add("on");
            }
            var button = new Button { Content = chip };
            button.Classes.Add("plain");
            // Each foreach iteration captures its own day variable, so every chip selects its own
            // day. The rows below rely on the same behaviour for p.
            button.Click += (_, _) => Store.SelectedCatchupDay = day;
            DayChips.Children.Add(button);
        }

        CatchupRows.Children.Clear();
        foreach (var p in Store.CatchupDayPrograms)
        {
            var box = new Border();
            box.Classes.Add("catchrow");
            var content = new StackPanel { Spacing = 2 };
            var time = new TextBlock { Text = p.TimeRange, FontSize = 11 };
            time.Classes.Add("amber");
            content.Children.Add(time);
            content.Children.Add(new TextBlock { Text = p.Title, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            box.Child = content;
            if (!string.IsNullOrEmpty(p.Desc))
            {
                // The description appears only as a tooltip, and only when it is present.
                ToolTip.SetTip(box, p.Desc);
            }
            var row = new Button { Content = box };
            row.Classes.Add("plain");
            row.HorizontalAlignment = HorizontalAlignment.Stretch;
            row.Click += (_, _) => Store.PlayCatchup(p);
            CatchupRows.Children.Add(row);
        }

        // Archive days hold hundreds of programmes; start at the most recent.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => CatchupScroller.ScrollToEnd(), Avalonia.Threading.DispatcherPriority.Background);
    }

    // --------------------- Grid ---------------------

    private void RefreshGrid(bool force = false)
    {
        // The grid serves every section except Live.
        if (Store.Section == Section.Live)
        {
            return;
        }
        GridSpinner.IsVisible = Store.LoadingItems;
        var items = Store.FilteredItems;
        GridEmpty.IsVisible = !Store.LoadingItems && items.Count == 0;
        // Same instance = nothing the grid shows has changed.
        if (!force && ReferenceEquals(_gridSource, items))
        {
            return;
        }

        // A new source resets paging and returns the scroll to the top before the first batch.
        _gridSource = items;
        _gridShown = 0;
        GridItems.Children.Clear();
        GridScroller.Offset = new Avalonia.Vector(0, 0);
        AppendGrid();
    }

    private void AppendGrid()
    {
        var favs = Store.Favorites(Store.Section);
        // Adds at most one page. With 130 items and 100 shown, last is 130 whenever GridPage is 30
        // or more.
        var last = Math.Min(_gridSource.Count, _gridShown + GridPage);
        for (var i = _gridShown; i < last; i++)
        {
            var item = _gridSource[i];
            GridItems.Children.Add(Cards.GridCard(item, favs.Contains(item.Id), () => Store.OpenDetailAsync(item)));
        }
        _gridShown = last;
    }

    /// <summary>
    /// Loads the next batch within 400px of the bottom. With an extent of 3000 and a viewport of
    /// 800, an offset of 1800 reaches 2600 and appends. The appended cards grow the extent, so
    /// later scroll events keep paging.
    /// </summary>
    private void OnGridScroll(object? s, ScrollChangedEventArgs e)
    {
        // Every item is already shown.
        if (_gridShown >= _gridSource.Count)
        {
            return;
        }
        if (GridScroller.Offset.Y + GridScroller.Viewport.Height >= GridScroller.Extent.Height - 400)
        {
            AppendGrid();
        }
    }
}
