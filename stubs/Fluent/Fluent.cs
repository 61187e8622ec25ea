// Compile-only stand-in for the Fluent.Ribbon WPF control library (assembly Fluent, XAML namespace
// "urn:fluent-ribbon"). Each type derives from the nearest WPF type and carries only the members the
// DravaLix XAML and code use; it draws no ribbon and no backstage of its own.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]
[assembly: XmlnsPrefix("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    /// <summary>Window hosting a ribbon (stand-in: a plain WPF window).</summary>
    public class RibbonWindow : Window
    {
        public static readonly DependencyProperty WindowCommandsProperty =
            DependencyProperty.Register(nameof(WindowCommands), typeof(WindowCommands), typeof(RibbonWindow));

        /// <summary>The commands shown in the title bar (minimise, maximise, close).</summary>
        public WindowCommands WindowCommands
        {
            get { return (WindowCommands)GetValue(WindowCommandsProperty); }
            set { SetValue(WindowCommandsProperty, value); }
        }
    }

    /// <summary>Title bar commands of a <see cref="RibbonWindow"/>.</summary>
    public class WindowCommands : ItemsControl
    {
    }

    /// <summary>The ribbon: start screen, application menu (backstage) and tabs.</summary>
    [ContentProperty(nameof(Tabs))]
    public class Ribbon : Control
    {
        public static readonly DependencyProperty SelectedTabItemProperty =
            DependencyProperty.Register(nameof(SelectedTabItem), typeof(RibbonTabItem), typeof(Ribbon));
        public static readonly DependencyProperty StartScreenProperty =
            DependencyProperty.Register(nameof(StartScreen), typeof(StartScreen), typeof(Ribbon));
        public static readonly DependencyProperty MenuProperty =
            DependencyProperty.Register(nameof(Menu), typeof(UIElement), typeof(Ribbon));

        private readonly ObservableCollection<RibbonTabItem> tabs = new ObservableCollection<RibbonTabItem>();

        public ObservableCollection<RibbonTabItem> Tabs { get { return tabs; } }

        public RibbonTabItem SelectedTabItem
        {
            get { return (RibbonTabItem)GetValue(SelectedTabItemProperty); }
            set { SetValue(SelectedTabItemProperty, value); }
        }

        public StartScreen StartScreen
        {
            get { return (StartScreen)GetValue(StartScreenProperty); }
            set { SetValue(StartScreenProperty, value); }
        }

        public UIElement Menu
        {
            get { return (UIElement)GetValue(MenuProperty); }
            set { SetValue(MenuProperty, value); }
        }
    }

    /// <summary>The backstage view opened from the application menu.</summary>
    public class Backstage : ContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Backstage), new PropertyMetadata(false));

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
    }

    /// <summary>The welcome screen shown over the ribbon at start.</summary>
    public class StartScreen : Backstage
    {
    }

    /// <summary>Tab control inside the backstage; holds <see cref="BackstageTabItem"/>s and buttons.</summary>
    public class BackstageTabControl : Selector
    {
    }

    /// <summary>One page of the backstage.</summary>
    public class BackstageTabItem : HeaderedContentControl
    {
    }

    /// <summary>One tab of the ribbon, holding group boxes.</summary>
    public class RibbonTabItem : HeaderedItemsControl
    {
    }

    /// <summary>A group of controls within a ribbon tab.</summary>
    public class RibbonGroupBox : HeaderedItemsControl
    {
    }

    /// <summary>Ribbon button with a header and a small and a large icon.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(Button));
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(Button));
        public static readonly DependencyProperty LargeIconProperty =
            DependencyProperty.Register(nameof(LargeIcon), typeof(object), typeof(Button));

        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
        public object Icon { get { return GetValue(IconProperty); } set { SetValue(IconProperty, value); } }
        public object LargeIcon { get { return GetValue(LargeIconProperty); } set { SetValue(LargeIconProperty, value); } }
    }

    /// <summary>Ribbon toggle button with a header.</summary>
    public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(ToggleButton));

        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
    }

    /// <summary>Ribbon button that opens a drop-down of further buttons.</summary>
    public class DropDownButton : HeaderedItemsControl
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(DropDownButton));
        public static readonly DependencyProperty LargeIconProperty =
            DependencyProperty.Register(nameof(LargeIcon), typeof(object), typeof(DropDownButton));

        public object Icon { get { return GetValue(IconProperty); } set { SetValue(IconProperty, value); } }
        public object LargeIcon { get { return GetValue(LargeIconProperty); } set { SetValue(LargeIconProperty, value); } }
    }
}
