/*
 * A TextBox that raises Spin with Increase or Decrease when its templated buttons are clicked.
 * While loaded, it registers itself in App.DurationTimeTimeSpan and listens to
 * WindowMainViewModel.SetSelectionStart, which moves the caret near the end of the text. Both are
 * undone on Unloaded.
 */
using Zenvitor.VideoEditor.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Xceed.Wpf.Toolkit;

namespace Zenvitor.VideoEditor.Controls.Common
{
    public class TimeSpanEx: TextBox
    {
        #region Field

        /// <summary>
        /// Logs only the empty-text case in SetSelectionStart.
        /// </summary>
        static log4net.ILog AnotarLogger = log4net.LogManager.GetLogger("Zenvitor.VideoEditor.Controls.Common.TimeSpanEx");

        #endregion

        #region Property

        public static readonly DependencyProperty IsShowCreaseButtonProperty = DependencyProperty.Register(
            "IsShowCreaseButton", typeof(bool), typeof(TimeSpanEx), new PropertyMetadata(true));

        public bool IsShowCreaseButton
        {
            get { return (bool)GetValue(IsShowCreaseButtonProperty); }
            set { SetValue(IsShowCreaseButtonProperty, value); }
        }
        #endregion

        private ButtonBase _decreaseButton;
        /// <summary>
        /// The setter removes the Click handler from the old button before hooking the new one, so
        /// applying a new template neither double-subscribes nor leaves handlers on the old
        /// buttons. A missing template part gives null and no handler.
        /// </summary>
        private ButtonBase DecreaseButton
        {
            get
            {
                return this._decreaseButton;
            }
            set
            {
                if (this._decreaseButton != null)
                {
                    this._decreaseButton.Click -= new RoutedEventHandler(this.OnButtonClick);
                }
                this._decreaseButton = value;
                if (this._decreaseButton == null)
                {
                    return;
                }
                this._decreaseButton.Click += new RoutedEventHandler(this.OnButtonClick);
            }
        }

        private void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // The sender is compared by reference with IncreaseButton; any other sender counts as
            // Decrease.
            OnSpin(new SpinEventArgs((sender == IncreaseButton) ? SpinDirection.Increase : SpinDirection.Decrease));
        }

        public event EventHandler<SpinEventArgs> Spin;

        private void OnSpin(SpinEventArgs spinEventArgs)
        {
            if (this.Spin != null)
            {
                this.Spin(this, spinEventArgs);
            }
        }

        private ButtonBase _increaseButton;
        private ButtonBase IncreaseButton
        {
            get
            {
                return this._increaseButton;
            }
            set
            {
                if (this._increaseButton != null)
                {
                    this._increaseButton.Click -= new RoutedEventHandler(this.OnButtonClick);
                }
                this._increaseButton = value;
                if (this._increaseButton == null)
                {
                    return;
                }
                this._increaseButton.Click += new RoutedEventHandler(this.OnButtonClick);
            }
        }

        /// <summary>
        /// Either button is null when the template lacks that part.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.IncreaseButton = (base.GetTemplateChild("PART_IncreaseButton") as ButtonBase);
            this.DecreaseButton = (base.GetTemplateChild("PART_DecreaseButton") as ButtonBase);
            this.Loaded += TimeSpanEx_Loaded;
            this.Unloaded += TimeSpanEx_Unloaded;
        }

        /// <summary>
        /// Unregisters from the static App slot and the view-model event, which is the reverse of
        /// Loaded.
        /// </summary>
        private void TimeSpanEx_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DurationTimeTimeSpan = null;
            WindowMainViewModel.SetSelectionStart -= SetSelectionStart;
        }

        private void TimeSpanEx_Loaded(object sender, RoutedEventArgs e)
        {
            // Places the caret before becoming reachable through App and the event.
            SetSelectionStart();
            App.DurationTimeTimeSpan = this;
            WindowMainViewModel.SetSelectionStart += SetSelectionStart;
        }

        /// <summary>
        /// With 11 or more characters, the caret goes 4 from the end, for example "00:01:23.45"
        /// (length 11) gives 7. Shorter non-empty text puts it before the last character, for
        /// example length 5 gives 4. Empty text gives 0 and logs an error.
        /// </summary>
        public void SetSelectionStart()
        {
            if (Text.Length >= 11)
            {
                SelectionStart = Text.Length - 4;
            }
            else if (Text.Length >= 1)
            {
                SelectionStart = Text.Length - 1;
            }
            else
            {
                SelectionStart = 0;
                AnotarLogger.Error("SelectionStart will be set a unsafe value.");
            }
        }
    }
}
