// Stand-in for AvalonDock (Xceed.Wpf.AvalonDock, docking layout): the package registry does not serve it here.
// Written from this project's callers only.
namespace Xceed.Wpf.AvalonDock
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Markup;
    using System.Windows.Media;
    using Xceed.Wpf.AvalonDock.Layout;
    using Xceed.Wpf.AvalonDock.Themes;

    /// <summary>
    /// Shows the documents as tabs (header: the document's Title; a close button where the document's CanClose is
    /// true or missing) and the anchorables (LayoutContent items) as tabs of a side pane on the right.
    /// </summary>
    public class DockingManager : Control
    {
        /// <summary>
        /// Registered without a change callback, so a chosen theme is stored but nothing in this
        /// stub reads it; AvalonDock applies the theme's resources, which changes how the manager
        /// looks.
        /// </summary>
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
            nameof(Theme), typeof(Theme), typeof(DockingManager));

        public static readonly DependencyProperty DocumentsSourceProperty = DependencyProperty.Register(
            nameof(DocumentsSource), typeof(IEnumerable), typeof(DockingManager));

        public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register(
            nameof(AnchorablesSource), typeof(IEnumerable), typeof(DockingManager), new PropertyMetadata(null, OnAnchorablesSourceChanged));

        public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(
            nameof(ActiveContent), typeof(object), typeof(DockingManager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty LayoutItemTemplateSelectorProperty = DependencyProperty.Register(
            nameof(LayoutItemTemplateSelector), typeof(DataTemplateSelector), typeof(DockingManager));

        public static readonly DependencyProperty LayoutItemContainerStyleSelectorProperty = DependencyProperty.Register(
            nameof(LayoutItemContainerStyleSelector), typeof(StyleSelector), typeof(DockingManager));

        private const string CloseButtonName = "PART_Close";
        private readonly Grid root = new Grid();
        private readonly ColumnDefinition sideColumn = new ColumnDefinition { Width = new GridLength(0) };
        private readonly GridSplitter splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Visibility = Visibility.Collapsed };

        public DockingManager()
        {
            var documents = new TabControl
            {
                ItemTemplate = ParseTemplate("<StackPanel Orientation='Horizontal'><TextBlock Text='{Binding Title}' VerticalAlignment='Center'/>"
                    + "<Button Name='" + CloseButtonName + "' Content='&#x2715;' Margin='6,0,0,0' Padding='3,0' Background='Transparent' BorderThickness='0'"
                    + " Visibility='{Binding CanClose, Converter={StaticResource visible}, FallbackValue=Visible}'/></StackPanel>"),
            };
            documents.SetBinding(ItemsControl.ItemsSourceProperty, this.Bind(DocumentsSourceProperty));
            documents.SetBinding(Selector.SelectedItemProperty, this.Bind(ActiveContentProperty, BindingMode.TwoWay));
            documents.SetBinding(TabControl.ContentTemplateSelectorProperty, this.Bind(LayoutItemTemplateSelectorProperty));
            documents.SetBinding(ItemsControl.ItemContainerStyleSelectorProperty, this.Bind(LayoutItemContainerStyleSelectorProperty));
            documents.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(this.OnDocumentButtonClick));

            var anchorableStyle = new Style(typeof(TabItem));
            anchorableStyle.Setters.Add(new Setter(TabItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay }));
            anchorableStyle.Setters.Add(new Setter(VisibilityProperty, new Binding("IsAutoHidden") { Converter = new HiddenToVisibility() }));
            var anchorables = new TabControl
            {
                TabStripPlacement = Dock.Bottom,
                ItemTemplate = ParseTemplate("<TextBlock Text='{Binding Title}'/>"),
                ContentTemplate = ParseTemplate("<ContentPresenter Content='{Binding Content}'/>"),
                ItemContainerStyle = anchorableStyle,
            };
            anchorables.SetBinding(ItemsControl.ItemsSourceProperty, this.Bind(AnchorablesSourceProperty));

            this.root.ColumnDefinitions.Add(new ColumnDefinition());
            this.root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            this.root.ColumnDefinitions.Add(this.sideColumn);
            Grid.SetColumn(this.splitter, 1);
            Grid.SetColumn(anchorables, 2);
            this.root.Children.Add(documents);
            this.root.Children.Add(this.splitter);
            this.root.Children.Add(anchorables);
            this.AddVisualChild(this.root);
        }

        /// <summary>
        /// Raised when a document tab's close button is pressed; the handler removes the document from DocumentsSource.
        /// </summary>
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        public Theme Theme
        {
            get => (Theme)this.GetValue(ThemeProperty);
            set => this.SetValue(ThemeProperty, value);
        }

        public IEnumerable DocumentsSource
        {
            get => (IEnumerable)this.GetValue(DocumentsSourceProperty);
            set => this.SetValue(DocumentsSourceProperty, value);
        }

        /// <summary>
        /// Gets or sets the side panes: LayoutContent items (LayoutAnchorable ones are hidden while IsAutoHidden).
        /// </summary>
        public IEnumerable AnchorablesSource
        {
            get => (IEnumerable)this.GetValue(AnchorablesSourceProperty);
            set => this.SetValue(AnchorablesSourceProperty, value);
        }

        /// <summary>
        /// Gets or sets the selected document.
        /// </summary>
        public object ActiveContent
        {
            get => this.GetValue(ActiveContentProperty);
            set => this.SetValue(ActiveContentProperty, value);
        }

        /// <summary>
        /// Gets or sets what picks the template of a document's content.
        /// </summary>
        public DataTemplateSelector LayoutItemTemplateSelector
        {
            get => (DataTemplateSelector)this.GetValue(LayoutItemTemplateSelectorProperty);
            set => this.SetValue(LayoutItemTemplateSelectorProperty, value);
        }

        /// <summary>
        /// Gets or sets what picks the style of a document's tab (a TabItem whose DataContext is the document).
        /// </summary>
        public StyleSelector LayoutItemContainerStyleSelector
        {
            get => (StyleSelector)this.GetValue(LayoutItemContainerStyleSelectorProperty);
            set => this.SetValue(LayoutItemContainerStyleSelectorProperty, value);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => this.root;

        protected override Size MeasureOverride(Size constraint)
        {
            this.root.Measure(constraint);
            return this.root.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            this.root.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        private static void OnAnchorablesSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var manager = (DockingManager)d;
            manager.sideColumn.Width = new GridLength(e.NewValue == null ? 0 : 300);
            manager.splitter.Visibility = e.NewValue == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private static DataTemplate ParseTemplate(string xaml) => (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>"
            + "<DataTemplate.Resources><BooleanToVisibilityConverter x:Key='visible'/></DataTemplate.Resources>" + xaml + "</DataTemplate>");

        private Binding Bind(DependencyProperty property, BindingMode mode = BindingMode.OneWay) =>
            new Binding { Path = new PropertyPath(property), Source = this, Mode = mode };

        /// <summary>
        /// A click only raises DocumentClosed, and the tab stays until the handler removes its item
        /// from DocumentsSource. AvalonDock first raises a cancellable DocumentClosing and closes
        /// the document itself; this stub has no such step.
        /// </summary>
        private void OnDocumentButtonClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is Button button && button.Name == CloseButtonName)
            {
                this.DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(button.DataContext));
                e.Handled = true;
            }
        }

        private sealed class HiddenToVisibility : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                value is bool hidden && hidden ? Visibility.Collapsed : Visibility.Visible;

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Carries the document whose close button was pressed; its Content is the item of DocumentsSource.
    /// </summary>
    public class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(object content)
        {
            // AvalonDock passes the closed LayoutDocument itself. Here each event builds a new
            // LayoutContent with only Content set, so Title is null and a reference comparison
            // with any other LayoutContent never matches.
            this.Document = new LayoutContent { Content = content };
        }

        public LayoutContent Document { get; }
    }
}
