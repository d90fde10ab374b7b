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
    public MainWindow()
    {
        InitializeComponent();
    }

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
        status.Bind(TextBlock.TextProperty, new Binding("RecordingStatus"));
        status.FontSize = 11;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Foreground = this.FindResource("TextLo") as IBrush;
        status.TextWrapping = TextWrapping.NoWrap;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        // Without a width cap a long status would push the buttons; NoWrap with ellipsis keeps it
        // on one line within 360.
        status.MaxWidth = 360;
        // The status text is hidden while RecordingStatus fails the NonEmpty converter, so an
        // empty status takes no room in the action row.
        status.Bind(Visual.IsVisibleProperty, new Binding("RecordingStatus")
        {
            Converter = this.FindResource("NonEmpty") as IValueConverter
        });
        actions.Children.Add(status);

        var record = new Button { Content = "● REC" };
        record.Classes.Add("danger");
        record.Bind(Button.CommandProperty, new Binding("ToggleRecordingCommand"));
        // REC and STOP share one toggle command and are shown by opposite bindings on IsRecording,
        // so exactly one of them is visible at a time.
        record.Bind(Visual.IsVisibleProperty, new Binding("!IsRecording"));
        actions.Children.Add(record);

        var stop = new Button { Content = "■ STOP" };
        stop.Classes.Add("ghost");
        stop.Bind(Button.CommandProperty, new Binding("ToggleRecordingCommand"));
        stop.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));
        actions.Children.Add(stop);

        var waiting = new Border();
        DockPanel.SetDock(waiting, Dock.Top);
        waiting.Classes.Add("tile");
        waiting.Padding = new Thickness(18, 16, 18, 16);
        waiting.Bind(Visual.IsVisibleProperty, new Binding("IsWaitingForParameters"));
        waiting.Child = new TextBlock
        {
            Text = "Waiting for broadcast parameters…",
            Foreground = this.FindResource("TextMid") as IBrush,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        root.Children.Add(waiting);

        var parameters = new ItemsControl();
        parameters.Bind(ItemsControl.ItemsSourceProperty, new Binding("LiveParameters"));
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
}
