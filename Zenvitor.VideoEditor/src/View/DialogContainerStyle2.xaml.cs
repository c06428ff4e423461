/*
 * Code-behind for a dialog user control built like DialogContainer, with a title, an SVG icon,
 * content in a presenter and a button row, but only OK and Cancel buttons are referenced.
 * Constructors chain to the parameterless one, which starts in OKCancel mode, then fill in
 * content, title, icon and optional labels. The DialogButton setter hides every child of the
 * button panel and then shows only the buttons for OK, Cancel or OKCancel. Any button bound to the
 * click handler collapses the control.
 */
using Zenvitor.VideoEditor.DependencyProperties;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// DialogContainerStyle2.xaml 的交互逻辑
    /// </summary>
    public partial class DialogContainerStyle2 : UserControl
    {
        private string iconKind;

        /// <summary>
        /// Backing field for DialogButton; only the property setter updates button visibility.
        /// </summary>
        private DialogButton dialogButton;

        public DialogContainerStyle2()
        {
            InitializeComponent();
            // Uses the setter so OK and Cancel are visible by default.
            DialogButton = DialogButton.OKCancel;
        }

        public DataTemplate ContentTemplate
        {
            get { return presenter.ContentTemplate; }
            set { presenter.ContentTemplate = value; }
        }

        public DialogContainerStyle2(object dialogcontent, string title, string iconkind, string okContent = "") : this()
        {
            DialogContent = dialogcontent;
            Title = title;
            IconKind = iconkind;
            // Whitespace-only text is ignored here and the XAML label stays.
            if (!string.IsNullOrWhiteSpace(okContent))
            {
                okbt.Content = okContent;
            }
            
        }

        public DialogContainerStyle2(object dialogcontent, string title, string iconkind, DialogButton dialogButton, string okContent = "",string cancelContent = "" ) : this()
        {
            DialogContent = dialogcontent;
            Title = title;
            IconKind = iconkind;
            // Only OK and OKCancel take custom labels; an empty argument keeps the existing label,
            // and cancelContent is unused in OK mode.
            switch (dialogButton)
            {
                case DialogButton.OK:
                    okbt.Content = string.IsNullOrEmpty(okContent) ? okbt.Content : okContent;
                    break;
                case DialogButton.OKCancel:
                    okbt.Content = string.IsNullOrEmpty(okContent) ? okbt.Content : okContent;
                    cancelbt.Content = string.IsNullOrEmpty(cancelContent) ? cancelbt.Content : cancelContent;
                    break;
                default:
                    break;
            }
            // Set after the labels so the visibility pass reflects the requested mode.
            this.DialogButton = dialogButton;
        }

        public object DialogContent
        {
            get { return presenter.Content; }
            set { presenter.Content = value; }
        }

        public string Title
        {
            get { return titleTb.Text; }
            set { titleTb.Text = value; }
        }

        public string IconKind
        {
            get { return iconKind; }
            set
            {
                iconKind = value;
                // The icon path is Resources/ plus the name plus .svg inside the application
                // package.
                SourceExt.SetNormalImageUri(icon, new Uri(@"pack://application:,,,/Resources/" + iconKind + ".svg"));
            }
        }

        public DialogButton DialogButton
        {
            get { return dialogButton; }
            set
            {
                dialogButton = value;
                // Every child of the panel is collapsed first, so any mode other than the three
                // handled below leaves no button visible.
                foreach (UIElement bt in buttonpanel.Children)
                {
                    bt.Visibility = Visibility.Collapsed;
                }
                switch (dialogButton)
                {
                    case DialogButton.OK:
                        okbt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.Cancel:
                        cancelbt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.OKCancel:
                        okbt.Visibility = Visibility.Visible;
                        cancelbt.Visibility = Visibility.Visible;
                        break;
                    default:
                        break;
                }
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Collapses the control in place; it can be shown again by resetting Visibility.
            this.Visibility = Visibility.Collapsed;
        }
    }
}
