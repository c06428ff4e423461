/*
 * Runs a command once when the left mouse button is released over a Slider after being pressed on
 * it, passing the slider's Value at that moment. Assigning a command subscribes preview
 * button-down and button-up handlers. A per-slider IsDown attached flag, set on press and cleared
 * on release, makes the command run only for a press that began on the same slider.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Slider = System.Windows.Controls.Slider;

namespace Zenvitor.VideoEditor.DependencyProperties
{
    internal static class SliderExt
    {
        private static volatile bool _isDown;

        public static readonly DependencyProperty ValueChangedFinishProperty =
            DependencyProperty.RegisterAttached("ValueChangedFinish", typeof(ICommand), typeof(SliderExt),
                new PropertyMetadata(null, OnValueChangedFinishChanged));

        private static void OnValueChangedFinishChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = d as Slider;
            if (target != null)
            {
                // Removing first keeps a reassigned command from subscribing twice, and clearing
                // the command to null or a non-ICommand leaves the handlers detached.
                target.PreviewMouseLeftButtonDown -= SliderOnPreviewMouseLeftButtonDown;
                target.PreviewMouseLeftButtonUp -= SliderOnPreviewMouseLeftButtonUp;

                if (e.NewValue is ICommand)
                {
                    target.PreviewMouseLeftButtonDown += SliderOnPreviewMouseLeftButtonDown;
                    target.PreviewMouseLeftButtonUp += SliderOnPreviewMouseLeftButtonUp;
                }
            }
        }

        public static void SetValueChangedFinish(DependencyObject element, ICommand value)
        {
            element.SetValue(ValueChangedFinishProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(Slider))]
        [Category("Zenvitor")]
        public static ICommand GetValueChangedFinish(DependencyObject element)
        {
            return (ICommand)element.GetValue(ValueChangedFinishProperty);
        }

        /// <summary>
        /// Kept per slider as an attached value, so several sliders pressed and released in turn do
        /// not share pressed state.
        /// </summary>
        public static readonly DependencyProperty IsDownProperty =
           DependencyProperty.RegisterAttached("IsDown", typeof(bool), typeof(SliderExt), new PropertyMetadata(false));

        private static void SetIsDown(DependencyObject element, bool value)
        {
            element.SetValue(IsDownProperty, value);
        }

        private static bool GetIsDown(DependencyObject element)
        {
            return (bool)element.GetValue(IsDownProperty);
        }

        private static void SliderOnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var target = sender as Slider;
            if (target != null)
            {
                SetIsDown(target, true);
            }
        }

        private static void SliderOnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var target = sender as Slider;

            // A release without a preceding press on this slider, such as one after dragging in
            // from elsewhere, does nothing.
            if (target != null && SliderExt.GetIsDown(target))
            {
                SetIsDown(target, false);
                var cmd = SliderExt.GetValueChangedFinish(target);
                if (cmd != null)
                {
                    // The command receives the slider's Value boxed as a double.
                    cmd.Execute(target.Value);
                }
            }
        }
    }
}
