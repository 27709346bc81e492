/*
 * Builds the section screen's whole visual tree in code instead of markup. InitializeComponent
 * first calls AddStyles, then nests the layout: a five-column grid holds the category list, a
 * middle column that stacks the channel list and the catch-up pane, and a last column shared by
 * the live player and a hidden movie grid, while a hidden detail view sits above the grid. Each
 * named control is kept in a field and then registered by name, so lookups by name find the same
 * instances. Brushes and style values come from FindStaticResource, which searches this control
 * and then the application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using NorviLia.Player;
using Projektanker.Icons.Avalonia;

namespace NorviLia.Views
{
    public partial class SectionView : UserControl
    {
        /// <summary>
        /// Set only inside InitializeComponent; each field's Name matches the key it is registered
        /// under at the end of that method.
        /// </summary>
        internal Grid Browse;
        internal Border CategoryPane;
        internal TextBlock SectionTitle;
        internal ListBox CategoryList;
        internal ProgressBar CategorySpinner;
        internal Rectangle CategoryDivider;
        internal Border LiveMiddle;
        internal DockPanel ChannelPane;
        internal SearchField ChannelSearch;
        internal ListBox ChannelList;
        internal ProgressBar ChannelSpinner;
        internal TextBlock ChannelEmpty;
        internal DockPanel CatchupPane;
        internal ScrollViewer DayScroller;
        internal StackPanel DayChips;
        internal ScrollViewer CatchupScroller;
        internal StackPanel CatchupRows;
        internal ProgressBar CatchupSpinner;
        internal TextBlock CatchupEmpty;
        internal Rectangle LiveDivider;
        internal Panel LivePane;
        internal Border LiveBottom;
        internal TextBlock LiveTitle;
        internal StackPanel EpgRows;
        internal Button CatchupBtn;
        internal TextBlock CatchupText;
        internal Button FavBtn;
        internal Icon FavIcon;
        internal TextBlock FavText;
        internal Panel VideoHost;
        internal StackPanel NoChannel;
        internal VideoSurfaceHost LiveVideo;
        internal Border StatsBox;
        internal TextBlock StatsText;
        internal Border ChannelInfo;
        internal Panel CiLogoHost;
        internal TextBlock CiName;
        internal TextBlock CiNowTime;
        internal TextBlock CiNow;
        internal ProgressBar CiProgress;
        internal TextBlock CiNextTime;
        internal TextBlock CiNext;
        internal TextBlock CiDate;
        internal DockPanel GridPane;
        internal Button SortBtn;
        internal TextBlock SortLabel;
        internal SearchField GridSearch;
        internal ScrollViewer GridScroller;
        internal WrapPanel GridItems;
        internal ProgressBar GridSpinner;
        internal TextBlock GridEmpty;
        internal DetailView Detail;

        /// <summary>
        /// Controls are built as nested initializers, and each named one is assigned to its field
        /// inside the parentheses as it is created. Only after Content is set does the method
        /// subscribe events on fields like CatchupBtn and VideoHost. The name scope is filled last
        /// and completed, which seals it against further registrations.
        /// </summary>
        private void InitializeComponent()
        {
            AddStyles();

            var homeButton = new Button { Classes = { "back" } };
            homeButton.Click += OnHome;

            var closeCatchupButton = new Button { Classes = { "back", "small" } };
            closeCatchupButton.Click += OnCloseCatchup;

            var fullscreenButton = new Button
            {
                Classes = { "alleto", "outline" },
                Padding = new Thickness(12, 7, 12, 7),
                [ToolTip.TipProperty] = "Fullscreen (F11)",
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        CreateAmberIcon("mdi-fullscreen", 15),
                        new TextBlock { Text = "Fullscreen", Classes = { "callout", "amber" } },
                    },
                },
            };
            fullscreenButton.Click += OnFullscreen;

            Content = new Panel
            {
                Background = ResourceBrush("Ink50"),
                Children =
                {
                    (Browse = new Grid
                    {
                        Name = "Browse",
                        ColumnDefinitions = new ColumnDefinitions("220,1,Auto,Auto,*"),
                        Children =
                        {
                            (CategoryPane = new Border
                            {
                                Name = "CategoryPane",
                                [Grid.ColumnProperty] = 0,
                                Background = ResourceBrush("Ink55"),
                                Child = new DockPanel
                                {
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            [DockPanel.DockProperty] = Dock.Top,
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 10,
                                            Margin = new Thickness(12, 36, 12, 12),
                                            Children =
                                            {
                                                homeButton,
                                                (SectionTitle = new TextBlock
                                                {
                                                    Name = "SectionTitle",
                                                    Classes = { "headline" },
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                                }),
                                            },
                                        },
                                        new Panel
                                        {
                                            Children =
                                            {
                                                (CategoryList = new ListBox
                                                {
                                                    Name = "CategoryList",
                                                    Classes = { "rows" },
                                                    SelectionMode = SelectionMode.Single,
                                                    [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
                                                }),
                                                (CategorySpinner = CreateSpinner("CategorySpinner")),
                                            },
                                        },
                                    },
                                },
                            }),
                            (CategoryDivider = new Rectangle
                            {
                                Name = "CategoryDivider",
                                [Grid.ColumnProperty] = 1,
                                Fill = ResourceBrush("Amber18"),
                                Width = 1,
                            }),
                            (LiveMiddle = new Border
                            {
                                Name = "LiveMiddle",
                                [Grid.ColumnProperty] = 2,
                                Width = 300,
                                Background = ResourceBrush("Ink45"),
                                Child = new Panel
                                {
                                    Children =
                                    {
                                        (ChannelPane = new DockPanel
                                        {
                                            Name = "ChannelPane",
                                            Children =
                                            {
                                                new Border
                                                {
                                                    [DockPanel.DockProperty] = Dock.Top,
                                                    Margin = new Thickness(10, 36, 10, 10),
                                                    Child = (ChannelSearch = new SearchField
                                                    {
                                                        Name = "ChannelSearch",
                                                        Prompt = "Search channels",
                                                    }),
                                                },
                                                new Panel
                                                {
                                                    Children =
                                                    {
                                                        (ChannelList = new ListBox
                                                        {
                                                            Name = "ChannelList",
                                                            Classes = { "rows", "channels" },
                                                            SelectionMode = SelectionMode.Single,
                                                            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
                                                        }),
                                                        (ChannelSpinner = CreateSpinner("ChannelSpinner")),
                                                        (ChannelEmpty = CreateEmptyText("ChannelEmpty", "Nothing here yet")),
                                                    },
                                                },
                                            },
                                        }),
                                        (CatchupPane = new DockPanel
                                        {
                                            Name = "CatchupPane",
                                            IsVisible = false,
                                            Children =
                                            {
                                                new StackPanel
                                                {
                                                    [DockPanel.DockProperty] = Dock.Top,
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 8,
                                                    Margin = new Thickness(10, 36, 10, 10),
                                                    Children =
                                                    {
                                                        closeCatchupButton,
                                                        new TextBlock
                                                        {
                                                            Text = "Catch Up",
                                                            Classes = { "headline" },
                                                            VerticalAlignment = VerticalAlignment.Center,
                                                        },
                                                    },
                                                },
                                                (DayScroller = new ScrollViewer
                                                {
                                                    Name = "DayScroller",
                                                    [DockPanel.DockProperty] = Dock.Top,
                                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                                                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                                    Margin = new Thickness(10, 0, 10, 8),
                                                    Content = (DayChips = new StackPanel
                                                    {
                                                        Name = "DayChips",
                                                        Orientation = Orientation.Horizontal,
                                                        Spacing = 6,
                                                    }),
                                                }),
                                                new Panel
                                                {
                                                    Children =
                                                    {
                                                        (CatchupScroller = new ScrollViewer
                                                        {
                                                            Name = "CatchupScroller",
                                                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                            Content = (CatchupRows = new StackPanel
                                                            {
                                                                Name = "CatchupRows",
                                                                Margin = new Thickness(8, 0, 8, 12),
                                                            }),
                                                        }),
                                                        (CatchupSpinner = CreateSpinner("CatchupSpinner")),
                                                        (CatchupEmpty = CreateEmptyText("CatchupEmpty", "No archive available")),
                                                    },
                                                },
                                            },
                                        }),
                                    },
                                },
                            }),
                            (LiveDivider = new Rectangle
                            {
                                Name = "LiveDivider",
                                [Grid.ColumnProperty] = 3,
                                Fill = ResourceBrush("Amber18"),
                                Width = 1,
                            }),
                            (LivePane = new Panel
                            {
                                Name = "LivePane",
                                [Grid.ColumnProperty] = 4,
                                Background = new ImmutableSolidColorBrush(0xFF000000u),
                                Children =
                                {
                                    new DockPanel
                                    {
                                        Children =
                                        {
                                            (LiveBottom = new Border
                                            {
                                                Name = "LiveBottom",
                                                [DockPanel.DockProperty] = Dock.Bottom,
                                                Background = ResourceBrush("Ink85"),
                                                Padding = new Thickness(12, 12, 12, 12),
                                                Child = new StackPanel
                                                {
                                                    Spacing = 8,
                                                    Children =
                                                    {
                                                        (LiveTitle = new TextBlock
                                                        {
                                                            Name = "LiveTitle",
                                                            Classes = { "headline" },
                                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                                            Text = " ",
                                                        }),
                                                        (EpgRows = new StackPanel
                                                        {
                                                            Name = "EpgRows",
                                                            Spacing = 4,
                                                            Children =
                                                            {
                                                                new TextBlock
                                                                {
                                                                    Text = "No programme info",
                                                                    Classes = { "caption", "dim" },
                                                                },
                                                            },
                                                        }),
                                                        new StackPanel
                                                        {
                                                            Orientation = Orientation.Horizontal,
                                                            Spacing = 10,
                                                            Children =
                                                            {
                                                                (CatchupBtn = new Button
                                                                {
                                                                    Name = "CatchupBtn",
                                                                    Classes = { "alleto", "outline" },
                                                                    Padding = new Thickness(12, 7, 12, 7),
                                                                    IsVisible = false,
                                                                    Content = new StackPanel
                                                                    {
                                                                        Orientation = Orientation.Horizontal,
                                                                        Spacing = 6,
                                                                        Children =
                                                                        {
                                                                            CreateAmberIcon("mdi-history", 15),
                                                                            (CatchupText = new TextBlock
                                                                            {
                                                                                Name = "CatchupText",
                                                                                Text = "Catch Up",
                                                                                Classes = { "callout", "amber" },
                                                                            }),
                                                                        },
                                                                    },
                                                                }),
                                                                (FavBtn = new Button
                                                                {
                                                                    Name = "FavBtn",
                                                                    Classes = { "alleto", "outline" },
                                                                    Padding = new Thickness(12, 7, 12, 7),
                                                                    IsVisible = false,
                                                                    Content = new StackPanel
                                                                    {
                                                                        Orientation = Orientation.Horizontal,
                                                                        Spacing = 6,
                                                                        Children =
                                                                        {
                                                                            (FavIcon = new Icon
                                                                            {
                                                                                Name = "FavIcon",
                                                                                Value = "mdi-star-outline",
                                                                                FontSize = 15,
                                                                                Foreground = ResourceBrush("Amber"),
                                                                            }),
                                                                            (FavText = new TextBlock
                                                                            {
                                                                                Name = "FavText",
                                                                                Text = "Add Favorite",
                                                                                Classes = { "callout", "amber" },
                                                                            }),
                                                                        },
                                                                    },
                                                                }),
                                                                fullscreenButton,
                                                            },
                                                        },
                                                    },
                                                },
                                            }),
                                            (VideoHost = new Panel
                                            {
                                                Name = "VideoHost",
                                                Background = new ImmutableSolidColorBrush(0xFF000000u),
                                                Children =
                                                {
                                                    (NoChannel = new StackPanel
                                                    {
                                                        Name = "NoChannel",
                                                        Spacing = 10,
                                                        HorizontalAlignment = HorizontalAlignment.Center,
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        Children =
                                                        {
                                                            new Icon
                                                            {
                                                                Value = "mdi-television",
                                                                FontSize = 44,
                                                                Foreground = ResourceBrush("Amber70"),
                                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                            },
                                                            new TextBlock
                                                            {
                                                                Text = "Select a channel",
                                                                Classes = { "dim" },
                                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                            },
                                                        },
                                                    }),
                                                    (LiveVideo = new VideoSurfaceHost
                                                    {
                                                        Name = "LiveVideo",
                                                        IsVisible = false,
                                                    }),
                                                    (StatsBox = new Border
                                                    {
                                                        Name = "StatsBox",
                                                        IsVisible = false,
                                                        HorizontalAlignment = HorizontalAlignment.Left,
                                                        VerticalAlignment = VerticalAlignment.Top,
                                                        Margin = new Thickness(12, 40, 0, 0),
                                                        Background = new ImmutableSolidColorBrush(0xB3000000u),
                                                        CornerRadius = new CornerRadius(6),
                                                        Padding = new Thickness(8, 4, 8, 4),
                                                        Child = (StatsText = new TextBlock
                                                        {
                                                            Name = "StatsText",
                                                            Classes = { "mono" },
                                                            FontSize = 11,
                                                            Foreground = new ImmutableSolidColorBrush(0xFFF6C445u),
                                                        }),
                                                    }),
                                                    (ChannelInfo = new Border
                                                    {
                                                        Name = "ChannelInfo",
                                                        IsVisible = false,
                                                        VerticalAlignment = VerticalAlignment.Bottom,
                                                        HorizontalAlignment = HorizontalAlignment.Stretch,
                                                        Margin = new Thickness(28, 0, 28, 28),
                                                        Padding = new Thickness(18, 14, 18, 14),
                                                        CornerRadius = new CornerRadius(16),
                                                        Background = new ImmutableSolidColorBrush(0xCC0B0C10u),
                                                        BorderBrush = ResourceBrush("White10"),
                                                        BorderThickness = new Thickness(1),
                                                        Child = new Grid
                                                        {
                                                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                                            ColumnSpacing = 16,
                                                            Children =
                                                            {
                                                                (CiLogoHost = new Panel
                                                                {
                                                                    Name = "CiLogoHost",
                                                                    Width = 64,
                                                                    Height = 64,
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                }),
                                                                new StackPanel
                                                                {
                                                                    [Grid.ColumnProperty] = 1,
                                                                    Spacing = 5,
                                                                    VerticalAlignment = VerticalAlignment.Center,
                                                                    Children =
                                                                    {
                                                                        (CiName = new TextBlock
                                                                        {
                                                                            Name = "CiName",
                                                                            Classes = { "title3" },
                                                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                                                        }),
                                                                        new StackPanel
                                                                        {
                                                                            Orientation = Orientation.Horizontal,
                                                                            Spacing = 10,
                                                                            Children =
                                                                            {
                                                                                (CiNowTime = new TextBlock
                                                                                {
                                                                                    Name = "CiNowTime",
                                                                                    Classes = { "callout", "amber" },
                                                                                }),
                                                                                (CiNow = new TextBlock
                                                                                {
                                                                                    Name = "CiNow",
                                                                                    Classes = { "callout" },
                                                                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                                                                }),
                                                                            },
                                                                        },
                                                                        (CiProgress = new ProgressBar
                                                                        {
                                                                            Name = "CiProgress",
                                                                            Minimum = 0,
                                                                            Maximum = 1,
                                                                            Height = 4,
                                                                            MinWidth = 0,
                                                                            Foreground = ResourceBrush("Amber"),
                                                                            Background = ResourceBrush("White12"),
                                                                        }),
                                                                        new StackPanel
                                                                        {
                                                                            Orientation = Orientation.Horizontal,
                                                                            Spacing = 10,
                                                                            Children =
                                                                            {
                                                                                (CiNextTime = new TextBlock
                                                                                {
                                                                                    Name = "CiNextTime",
                                                                                    Classes = { "caption", "dim" },
                                                                                }),
                                                                                (CiNext = new TextBlock
                                                                                {
                                                                                    Name = "CiNext",
                                                                                    Classes = { "caption", "dim" },
                                                                                    TextTrimming = TextTrimming.CharacterEllipsis,
                                                                                }),
                                                                            },
                                                                        },
                                                                    },
                                                                },
                                                                (CiDate = new TextBlock
                                                                {
                                                                    Name = "CiDate",
                                                                    [Grid.ColumnProperty] = 2,
                                                                    Classes = { "caption", "dim" },
                                                                    VerticalAlignment = VerticalAlignment.Top,
                                                                }),
                                                            },
                                                        },
                                                    }),
                                                },
                                            }),
                                        },
                                    },
                                },
                            }),
                            (GridPane = new DockPanel
                            {
                                Name = "GridPane",
                                [Grid.ColumnProperty] = 4,
                                IsVisible = false,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        [DockPanel.DockProperty] = Dock.Top,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 12,
                                        Margin = new Thickness(12, 36, 12, 12),
                                        Children =
                                        {
                                            (SortBtn = new Button
                                            {
                                                Name = "SortBtn",
                                                Classes = { "sort" },
                                                Content = new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        CreateAmberIcon("mdi-swap-vertical", 15),
                                                        (SortLabel = new TextBlock
                                                        {
                                                            Name = "SortLabel",
                                                            Classes = { "callout", "amber" },
                                                        }),
                                                        CreateAmberIcon("mdi-chevron-down", 14),
                                                    },
                                                },
                                            }),
                                            (GridSearch = new SearchField
                                            {
                                                Name = "GridSearch",
                                                Prompt = "Search movies",
                                                Width = 280,
                                            }),
                                        },
                                    },
                                    new Panel
                                    {
                                        Children =
                                        {
                                            (GridScroller = new ScrollViewer
                                            {
                                                Name = "GridScroller",
                                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                                Content = (GridItems = new WrapPanel
                                                {
                                                    Name = "GridItems",
                                                    Margin = new Thickness(16),
                                                    ItemWidth = 174,
                                                    ItemHeight = 260,
                                                }),
                                            }),
                                            (GridSpinner = CreateSpinner("GridSpinner")),
                                            (GridEmpty = CreateEmptyText("GridEmpty", "Nothing here yet")),
                                        },
                                    },
                                },
                            }),
                        },
                    }),
                    (Detail = new DetailView
                    {
                        Name = "Detail",
                        IsVisible = false,
                    }),
                },
            };

            CatchupBtn.Click += OnOpenCatchup;
            FavBtn.Click += OnToggleFav;
            VideoHost.DoubleTapped += OnVideoDoubleTap;
            GridScroller.ScrollChanged += OnGridScroll;

            var scope = new NameScope();
            foreach (var element in new StyledElement[]
            {
                Browse, CategoryPane, SectionTitle, CategoryList, CategorySpinner, CategoryDivider,
                LiveMiddle, ChannelPane, ChannelSearch, ChannelList, ChannelSpinner, ChannelEmpty,
                CatchupPane, DayScroller, DayChips, CatchupScroller, CatchupRows, CatchupSpinner, CatchupEmpty,
                LiveDivider, LivePane, LiveBottom, LiveTitle, EpgRows, CatchupBtn, CatchupText,
                FavBtn, FavIcon, FavText, VideoHost, NoChannel, LiveVideo, StatsBox, StatsText,
                ChannelInfo, CiLogoHost, CiName, CiNowTime, CiNow, CiProgress, CiNextTime, CiNext, CiDate,
                GridPane, SortBtn, SortLabel, GridSearch, GridScroller, GridItems, GridSpinner, GridEmpty,
                Detail,
            })
            {
                scope.Register(element.Name!, element);
            }
            NameScope.SetNameScope(this, scope);
            scope.Complete();
        }

        /// <summary>
        /// Styles go into this control's own Styles, so they reach only its descendants; when two
        /// matching styles set the same property, the one added later wins.
        /// </summary>
        private void AddStyles()
        {
            // Row lists start transparent and get bottom padding so the last row clears the pane
            // edge.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0, 8, 12)),
                },
            });
            // Applies to category and channel items alike; the channel rule below is added later
            // and narrows padding and margin for lists that also carry "channels".
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 9, 10, 9)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                },
            });
            // Example: a channel item gets 8,6 padding instead of the generic 10,9 because this
            // style comes after the generic rule.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Class("channels").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 1.5, 0, 1.5)),
                },
            });
            // The fill is set on the template's PART_ContentPresenter rather than on the
            // ListBoxItem itself, since the item's own Background is kept transparent by the
            // earlier rule.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>().Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("Panel")) },
            });
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>().Class(":selected")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("Amber")) },
            });
            // Repeats the amber fill for items that are both selected and under the pointer, so
            // hovering a selected row keeps it amber.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("Amber")) },
            });
            // On an amber selected row, text switches to the dark Ink brush to stay readable.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>().Class(":selected")
                .Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink")) },
            });
            // Dim captions in a selected row get a translucent dark brush instead of Ink, so they
            // stay secondary.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>().Class(":selected")
                .Descendant().OfType<TextBlock>().Class("dim"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xB30B0C10u)) },
            });
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>().Class(":selected")
                .Descendant().OfType<Icon>())
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("Ink")) },
            });
            // Added after the selected-icon rule, so an icon classed "amber" keeps Amber even
            // inside a selected row.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>()
                .Descendant().OfType<Icon>().Class("amber"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("Amber")) },
            });
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("rows").Descendant().OfType<ListBoxItem>()
                .Descendant().OfType<Icon>().Class("dim"))
            {
                Setters = { new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("TextDim")) },
            });
            // Catch-up rows are Borders; they get the softer Panel60 fill at rest.
            Styles.Add(new Style(x => x.OfType<Border>().Class("catchrow"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("Panel60")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(10, 6, 10, 6)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 1.5, 0, 1.5)),
                },
            });
            // A catchrow only brightens on hover when it sits inside a Button classed "plain".
            Styles.Add(new Style(x => x.OfType<Button>().Class("plain").Class(":pointerover").Descendant().OfType<Border>().Class("catchrow"))
            {
                Setters = { new Setter(Border.BackgroundProperty, FindStaticResource("Panel")) },
            });
            // Day chips default to the Panel fill; adding the "on" class turns one amber and its
            // text dark.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("Panel")),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                    new Setter(Decorator.PaddingProperty, new Thickness(9, 5, 9, 5)),
                },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("on"))
            {
                Setters = { new Setter(Border.BackgroundProperty, FindStaticResource("Amber")) },
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("on").Descendant().OfType<TextBlock>())
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink")) },
            });
            // Strips the button chrome so the sort control reads as amber text with icons.
            Styles.Add(new Style(x => x.OfType<Button>().Class("sort"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4)),
                    new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("Amber")),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                },
            });
        }

        /// <summary>
        /// Falls back to Application.Current for keys this control's own lookup does not find; with
        /// no running application, the result is null.
        /// </summary>
        private object? FindStaticResource(string key) =>
            this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        /// <summary>
        /// Yields null both for a missing key and for a resource that is not a brush, such as a
        /// bare Color, leaving the target property unset.
        /// </summary>
        private IBrush? ResourceBrush(string key) => FindStaticResource(key) as IBrush;

        /// <summary>
        /// Shared builder for the small amber glyphs in the fullscreen, catch-up and sort buttons.
        /// </summary>
        private Icon CreateAmberIcon(string value, double fontSize) => new Icon
        {
            Value = value,
            FontSize = fontSize,
            Foreground = ResourceBrush("Amber"),
        };

        /// <summary>
        /// Spinners start hidden and are centred over the list they share a Panel with; the name
        /// lets them be registered like the other named controls.
        /// </summary>
        private static ProgressBar CreateSpinner(string name) => new ProgressBar
        {
            Name = name,
            Classes = { "spinner" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };

        /// <summary>
        /// Empty-state text is also hidden at first and overlaps its list in the same Panel, so
        /// code showing it decides what the pane displays.
        /// </summary>
        private static TextBlock CreateEmptyText(string name, string text) => new TextBlock
        {
            Name = name,
            Text = text,
            Classes = { "dim" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
    }
}
