/*
 * Adds a numeric DoublePostion property to a Popup. While the popup is open, changing it calls
 * Popup's non-public UpdatePosition through reflection so the popup recalculates its placement.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Zenvitor.VideoEditor.Controls.Common
{
    class PopupEx: Popup
    {
        public static readonly DependencyProperty DoublePostionProperty = DependencyProperty.Register(
            "DoublePostion", typeof (double), typeof (PopupEx), new PropertyMetadata(0.0));

        public double DoublePostion
        {
            get { return (double) GetValue(DoublePostionProperty); }
            set { SetValue(DoublePostionProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property.Name == "DoublePostion")
            {
                if (IsOpen)
                {
                    miUpdatePosition?.Invoke(this, null);
                }
            }
        }

        /// <summary>
        /// Looked up once for the type. If Popup has no such instance method, this is null and the
        /// null-conditional Invoke does nothing.
        /// </summary>
        static readonly MethodInfo miUpdatePosition = typeof(Popup).GetMethod("UpdatePosition", BindingFlags.NonPublic | BindingFlags.Instance);
    }
}
