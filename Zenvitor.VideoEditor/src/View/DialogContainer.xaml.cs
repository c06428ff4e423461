/*
 * Code-behind for a dialog user control that shows a title, an SVG icon, arbitrary content through
 * a content presenter, and a row of buttons chosen by a DialogButton mode. Both parameterised
 * constructors chain to the parameterless one, which runs InitializeComponent and selects
 * OKCancel. They then set content, title and icon and may relabel buttons. The DialogButton setter
 * decides button visibility by collapsing every child of the button panel and then showing the set
 * for the mode. Clicking a button wired to the click handler collapses the control itself.
 */
using Zenvitor.VideoEditor.DependencyProperties;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Zenvitor.VideoEditor.View
{
    /// <summary>
    /// DialogContainer.xaml 的交互逻辑
    /// </summary>
    internal partial class DialogContainer : UserControl
    {
        /// <summary>
        /// Holds the name last given to IconKind, from which the icon URI is rebuilt on each
        /// assignment.
        /// </summary>
        private string iconKind;
        
        /// <summary>
        /// Backing field for the DialogButton property; assigning it directly skips the visibility
        /// pass that the property setter performs.
        /// </summary>
        public DialogButton dialogButton;

        public DialogContainer()
        {
            InitializeComponent();
            // Goes through the property setter so OK and Cancel are visible even when a caller
            // never picks a mode; the other constructors may override it afterwards.
            DialogButton = DialogButton.OKCancel;
            this.IsVisibleChanged += DialogContainer_IsVisibleChanged;
        }

        void DialogContainer_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        public bool DontAskMore
        {
            get
            {
                // IsChecked is a nullable bool, so an indeterminate checkbox reads as false here.
                return dontAskMoreCk.IsChecked.GetValueOrDefault();
            }
        }

        public DataTemplate ContentTemplate
        {
            get { return presenter.ContentTemplate; }
            set { presenter.ContentTemplate = value; }
        }
 
        /// <summary>
        /// A whitespace-only okContent is ignored and OK keeps its XAML label, whereas the other
        /// constructor replaces labels with any non-empty text. The buttons stay in the OKCancel
        /// mode set by the chained constructor.
        /// </summary>
        public DialogContainer(object dialogcontent, string title, string iconkind, string okContent = "") : this()
        {
            DialogContent = dialogcontent;
            Title = title;
            IconKind = iconkind;
            if (!string.IsNullOrWhiteSpace(okContent))
            {
                okbt.Content = okContent;
            }
            
        }
        /// <summary>
        /// Labels are applied per mode before the mode itself is set. diyContent1 goes to the
        /// primary button or buttons and diyContent2 to Cancel, and an empty argument keeps the
        /// existing label. Modes without a case, such as YesNo, keep all their default labels.
        /// </summary>
        public DialogContainer(object dialogcontent, string title, string iconkind, DialogButton dialogButton, string diyContent1 = "",string diyContent2 = "" ) : this()
        {
            DialogContent = dialogcontent;
            Title = title;
            IconKind = iconkind;
            switch (dialogButton)
            {
                case DialogButton.OKCancel:
                case DialogButton.OKCancelDontAskMore:
                    okbt.Content = string.IsNullOrEmpty(diyContent1) ? okbt.Content : diyContent1;
                    cancelbt.Content = string.IsNullOrEmpty(diyContent2) ? cancelbt.Content : diyContent2;
                    break;
                case DialogButton.OK:
                    okbt.Content = string.IsNullOrEmpty(diyContent1) ? okbt.Content : diyContent1;
                    break;
                case DialogButton.BuyCancel:
                    // Both buy buttons receive the same text; with no diyContent1 they copy the OK
                    // button's current label rather than keeping their own.
                    bluebuybt.Content = string.IsNullOrEmpty(diyContent1) ? okbt.Content : diyContent1;
                    whitebuybt.Content = string.IsNullOrEmpty(diyContent1) ? okbt.Content : diyContent1;
                    cancelbt.Content = string.IsNullOrEmpty(diyContent2) ? cancelbt.Content : diyContent2;
                    break;
                case DialogButton.BuyOk:
                    bluebuybt.Content = string.IsNullOrEmpty(diyContent1) ? okbt.Content : diyContent1;
                    whitebuybt.Content = string.IsNullOrEmpty(diyContent1) ? okbt.Content : diyContent1;
                    cancelbt.Content = string.IsNullOrEmpty(diyContent2) ? cancelbt.Content : diyContent2;
                    break;
                default:
                    break;
            }
            // Assigned last so the visibility pass runs for the final mode; the label changes
            // above do not depend on visibility.
            DialogButton = dialogButton;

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
                SourceExt.SetNormalImageUri(icon, new Uri(@"pack://application:,,,/Resources/" + iconKind + ".svg"));
            }
        }

        public DialogButton DialogButton
        {
            get { return dialogButton; }
            set
            {
                dialogButton = value;
                // Collapsing every child first means a previous mode's buttons never stay visible
                // after a switch, and a mode with no case leaves all of the panel's children
                // hidden.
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
                    case DialogButton.Close:
                        closebt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.OKCancel:
                        okbt.Visibility = Visibility.Visible;
                        cancelbt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.YesNo:
                        yesbt.Visibility = Visibility.Visible;
                        nobt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.YesNoCancel:
                        yesbt.Visibility = Visibility.Visible;
                        nobt.Visibility = Visibility.Visible;
                        cancelbt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.OKCancelDontAskMore:
                        okbt.Visibility = Visibility.Visible;
                        cancelbt.Visibility = Visibility.Visible;
                        dontAskMoreCk.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.BuyOk:
                        okbt.Visibility = Visibility.Visible;
                        whitebuybt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.BuyCancel:
                        cancelbt.Visibility = Visibility.Visible;
                        bluebuybt.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.OpenFolder:
                        seeFile.Visibility = Visibility.Visible;
                        openDir.Visibility = Visibility.Visible;
                        break;
                    case DialogButton.UploadShowMore:
                        openLinkbt.Visibility = Visibility.Visible;
                        copyLinkbt.Visibility = Visibility.Visible;
                        break;
                    default:
                        break;
                }
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Hides the whole control in its host rather than removing it, so setting Visibility
            // back to Visible shows it again with its current content.
            this.Visibility = Visibility.Collapsed;
        }
    }
}
