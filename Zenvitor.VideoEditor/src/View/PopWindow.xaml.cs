/*
 * Shows arbitrary content in a titled pop-up window with an SVG icon, passing content and template
 * straight to a presenter declared in XAML. Constructors set content, title and icon, and the
 * longest also attaches caller handlers that run when the window loads and after it closes. Two
 * buttons close it, but only one sets a true dialog result.
 */
using System;
using System.Windows;
using Zenvitor.VideoEditor.DependencyProperties;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// PopWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PopWindow : Window
    {
        private EventHandler openedEventHandler;
        private string iconKind;

        public PopWindow()
        {
            InitializeComponent();
            // With no arguments the window title copies the text already set on the XAML title
            // block.
            this.Title = titleTb.Text;
        }

        public PopWindow(object dialogcontent,string title,string iconkind) : this()
        {
            DialogContent = dialogcontent;
            this.Title = titleTb.Text = title;
            IconKind = iconkind;
        }
        public PopWindow(object dialogcontent, string title, string iconkind, EventHandler openedEventHandler,EventHandler closingEventHandler) : this()
        {
            DialogContent = dialogcontent;
            this.Title = titleTb.Text = title;
            IconKind = iconkind;
            this.openedEventHandler = openedEventHandler;
            // The stored handler is called from Loaded with a null event argument, once per load
            // of the window.
            this.Loaded += PopWindow_Loaded;
            this.Closed += closingEventHandler;
        }

        private void PopWindow_Loaded(object sender, RoutedEventArgs e)
        {
            openedEventHandler?.Invoke(sender, null);
        }

        public System.Windows.DataTemplate ContentTemplate
        {
            set => presenter.ContentTemplate = value;
            get => presenter.ContentTemplate;
        }

        public object DialogContent
        {
            set => presenter.Content = value;
            get => presenter.Content;
        }

        public string IconKind
        {
            set
            {
                iconKind = value;
                SourceExt.SetNormalImageUri(icon, new Uri($"pack://application:,,,/Resources/{iconKind}.svg"));
            }
            get => iconKind;
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Iknow_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is only allowed when the window was opened with ShowDialog,
            // which then returns true; the plain close button leaves the result unset.
            this.DialogResult = true;
            this.Close();
        }
    }
}
