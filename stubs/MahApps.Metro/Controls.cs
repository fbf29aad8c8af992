// Stand-in for MahApps.Metro, which is not served here: MetroWindow with its RightWindowCommands, WindowCommands and
// ProgressRing under the XAML namespace the front end's .xaml files use. A plain WPF window whose commands are docked
// above the content at the right; no Metro theme or title bar.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

        public WindowCommands RightWindowCommands
        {
            get { return (WindowCommands)GetValue(RightWindowCommandsProperty); }
            set { SetValue(RightWindowCommandsProperty, value); }
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            if (RightWindowCommands == null || !(Content is UIElement content))
                return;
            Content = null;
            var panel = new DockPanel();
            RightWindowCommands.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(RightWindowCommands, Dock.Top);
            panel.Children.Add(RightWindowCommands);
            panel.Children.Add(content);
            Content = panel;
        }
    }

    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(row);
        }
    }

    /// <summary>A busy mark: shown while IsActive.</summary>
    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(nameof(IsActive), typeof(bool),
            typeof(ProgressRing), new PropertyMetadata(true, (d, e) => ((ProgressRing)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
    }
}
