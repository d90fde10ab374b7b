using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Renbelia.Desktop.ViewModels;

namespace Renbelia.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>One line of the agent conversation: the speaker label above a bordered bubble.</summary>
    private static readonly FuncDataTemplate<AgentMessageViewModel> AgentMessageTemplate = new((_, _) =>
    {
        // The panel and the speaker label bind to the same alignment, so the label follows its
        // bubble to the left or right edge.
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 14) };
        panel.Bind(Layoutable.HorizontalAlignmentProperty, new Binding(nameof(AgentMessageViewModel.Align)));

        var speaker = new TextBlock { FontSize = 9, LetterSpacing = 1.5, Margin = new Thickness(3, 0, 3, 0) };
        speaker.Bind(TextBlock.TextProperty, new Binding(nameof(AgentMessageViewModel.Speaker)));
        // Colours come from theme resources through observables, so they follow theme changes.
        speaker.Bind(TextBlock.ForegroundProperty, speaker.GetResourceObservable("TextLo"));
        speaker.Bind(Layoutable.HorizontalAlignmentProperty, new Binding(nameof(AgentMessageViewModel.Align)));
        panel.Children.Add(speaker);

        var content = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 18.5 };
        content.Bind(TextBlock.TextProperty, new Binding(nameof(AgentMessageViewModel.Content)));
        content.Bind(TextBlock.ForegroundProperty, content.GetResourceObservable("TextHi"));

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            MaxWidth = 322,
            Child = content
        };
        bubble.Bind(Border.BackgroundProperty, new Binding(nameof(AgentMessageViewModel.Bubble)));
        // The bubble's border colour is a theme resource; the fill comes from the message itself.
        bubble.Bind(Border.BorderBrushProperty, bubble.GetResourceObservable("HairLine"));
        panel.Children.Add(bubble);

        return panel;
    });

    public MainWindow()
    {
        // The shell surfaces come from the design tokens; they are in place before the XAML that names them.
        Resources["VoidBrush"] = Brushes.Void;
        Resources["HairLine"] = Brushes.GlassBorder;
        Resources["GlassFill"] = Brushes.GlassFill;
        Resources["GlassFillStrong"] = Brushes.GlassFillStrong;
        Resources["GlassBorderHi"] = Brushes.GlassBorderHi;
        Resources["AccentCyanBrush"] = Brushes.AccentCyanBrush;
        Resources["SurfaceRailBrush"] = Brushes.SurfaceRailBrush;
        Resources["CritBrush"] = Brushes.Crit;
        Resources["InkBrush"] = Brushes.Ink;
        InitializeComponent();
        Transcript.ItemTemplate = AgentMessageTemplate;
        // The Live Data page is built in code; the workspace finds this template up its tree.
        DataTemplates.Add(new FuncDataTemplate<LiveDataPageViewModel>((_, _) => BuildLiveDataView()));
        // The Aftertreatment page lists the same parameters, in the same tile.
        DataTemplates.Add(new FuncDataTemplate<LiveParameterViewModel>((_, _) => BuildLiveParameterTile()));

        // Calibration file pickers: the page asks for its paths through the window's StorageProvider.
        // The shell view model is set after construction, so the pickers are handed over when it arrives.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel shell) return;
            async Task<string?> PickOpen(string title, string type, string pattern)
            {
                var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = title,
                    FileTypeFilter = [new(type) { Patterns = [pattern] }, Avalonia.Platform.Storage.FilePickerFileTypes.All]
                });
                return files.Count > 0 ? Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(files[0]) : null;
            }
            shell.CalibrationPage.BinaryPicker = () => PickOpen("Load ECU binary", "ECU binary", "*.bin");
            shell.CalibrationPage.A2lPicker = () => PickOpen("Load A2L definition", "A2L definition", "*.a2l");
            shell.CalibrationPage.SavePicker = async suggested =>
            {
                var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = "Save calibration as", SuggestedFileName = suggested, DefaultExtension = "bin"
                });
                return file == null ? null : Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(file);
            };
        };
        // The saved placement, if any, is applied over this once the window opens (OnOpened).
        TryCenterOnScreen();
    }

    /// <summary>The shell view model the window is bound to.</summary>
    public MainViewModel? ViewModel => DataContext as MainViewModel;

    /// <summary>
    /// Live data screen: header with title, recording status and REC/STOP,
    /// a waiting tile, and the wrapped list of live parameters.
    /// </summary>
    private Control BuildLiveDataView()
    {
        var root = new DockPanel();

        // Title takes the star column and actions size to content, so the buttons stay at the
        // right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(2, 0, 2, 12)
        };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var title = new TextBlock { Text = "LIVE DATA" };
        Grid.SetColumn(title, 0);
        title.Classes.Add("screen-title");
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("LogStatus"));
        status.FontSize = 11;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Foreground = this.FindResource("TextLo") as IBrush;
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        // Without a width cap a long status would push the buttons; NoWrap with ellipsis keeps it
        // on one line within 360.
        status.MaxWidth = 360;
        // A saved log's full path is longer than that; the tooltip shows all of it.
        status.Bind(ToolTip.TipProperty, new Binding("LogStatus"));
        // The status text is hidden while LogStatus fails the NonEmpty converter, so an
        // empty status takes no room in the action row.
        status.Bind(Visual.IsVisibleProperty, new Binding("LogStatus")
        {
            Converter = this.FindResource("NonEmpty") as IValueConverter
        });
        actions.Children.Add(status);

        var record = new Button { Content = "● REC" };
        record.Classes.Add("danger");
        record.Bind(Button.CommandProperty, new Binding("ToggleLoggingCommand"));
        // REC and STOP share one toggle command and are shown by opposite bindings on IsLogging,
        // so exactly one of them is visible at a time.
        record.Bind(Visual.IsVisibleProperty, new Binding("!IsLogging"));
        actions.Children.Add(record);

        var stop = new Button { Content = "■ STOP" };
        stop.Classes.Add("ghost");
        stop.Bind(Button.CommandProperty, new Binding("ToggleLoggingCommand"));
        stop.Bind(Visual.IsVisibleProperty, new Binding("IsLogging"));
        actions.Children.Add(stop);

        var waiting = new Border();
        DockPanel.SetDock(waiting, Dock.Top);
        waiting.Classes.Add("tile");
        waiting.Padding = new Thickness(18, 16, 18, 16);
        waiting.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        waiting.Child = new TextBlock
        {
            Text = "Waiting for broadcast parameters…",
            Foreground = this.FindResource("TextMid") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        root.Children.Add(waiting);

        var parameters = new ItemsControl();
        parameters.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
        parameters.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
        // Each item gets a fresh tile from BuildLiveParameterTile; the tile's bindings resolve
        // against the LiveParameterViewModel set as its data context.
        parameters.ItemTemplate = new FuncDataTemplate<LiveParameterViewModel>((_, _) => BuildLiveParameterTile());

        var scroll = new ScrollViewer { Content = parameters };
        // The ScrollViewer is added last without a dock, so DockPanel's default LastChildFill
        // gives it all space left below the header and waiting tile.
        root.Children.Add(scroll);

        return root;
    }

    /// <summary>One live parameter: name, value, session min/max and the recent readings as a sparkline.</summary>
    private Control BuildLiveParameterTile()
    {
        var tile = new Border { Width = 168, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(14, 12, 14, 12) };
        tile.Classes.Add("tile");

        var stack = new StackPanel { Spacing = 4 };
        tile.Child = stack;

        // Most names are long ("Aftertreatment 1 ..."), so two lines show, and the tooltip holds the whole name.
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
        name.Classes.Add("eyebrow");
        name.Bind(TextBlock.TextProperty, new Binding(nameof(LiveParameterViewModel.Name)));
        name.Bind(ToolTip.TipProperty, new Binding(nameof(LiveParameterViewModel.Name)));
        stack.Children.Add(name);

        var value = new TextBlock { FontSize = 20, FontWeight = FontWeight.Bold, Foreground = this.FindResource("TextHi") as IBrush };
        value.Bind(TextBlock.TextProperty, new Binding(nameof(LiveParameterViewModel.Value)));
        stack.Children.Add(value);

        var minMax = new TextBlock { FontSize = 10, Foreground = this.FindResource("TextLo") as IBrush };
        minMax.Bind(TextBlock.TextProperty, new Binding(nameof(LiveParameterViewModel.MinMax)));
        stack.Children.Add(minMax);

        // The points are already laid out in a 132 x 30 box by the view model. The view model refills the
        // one Spark list on every reading; a PolylineGeometry follows the list's changes (a Polyline shape
        // does not), so the line is drawn as a Path over that geometry.
        var spark = new Avalonia.Controls.Shapes.Path
        {
            Width = 132,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Left,
            StrokeThickness = 1.5,
            Stroke = this.FindResource("AccentCyanBrush") as IBrush,
            Margin = new Thickness(0, 4, 0, 0)
        };
        spark.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding(nameof(LiveParameterViewModel.Spark))
        {
            Converter = new FuncValueConverter<IList<Point>?, Geometry?>(points => points is null ? null : new PolylineGeometry { Points = points })
        });
        stack.Children.Add(spark);

        return tile;
    }
}
