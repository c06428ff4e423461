/*
 * Runs a command once when the left mouse button is released over a Slider after being pressed on
 * it, the same press-then-release pattern as SliderExt but through its own ValueChangedEnd
 * property. The command receives the Slider itself instead of its value. Preview button-down sets
 * a per-slider IsDown flag and preview button-up clears it and runs the command, so only a press
 * that began on the same slider counts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using Slider = System.Windows.Controls.Slider;

namespace Zenvitor.VideoEditor.DependencyProperties
{
    internal static class SliderExt1
    {
        private static volatile bool _isDown;

        public static readonly DependencyProperty ValueChangedEndProperty =
            DependencyProperty.RegisterAttached("ValueChangedEnd", typeof(ICommand), typeof(SliderExt1),
                new PropertyMetadata(null, OnValueChangedEndChanged));

        private static void OnValueChangedEndChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = d as Slider;
            if (target != null)
            {
                // Removing first keeps a reassigned command from subscribing twice, and clearing
                // the command to null or a non-ICommand leaves the handlers detached.
                target.PreviewMouseLeftButtonDown -= SliderOnPreviewMouseLeftButtonDown;
                target.PreviewMouseLeftButtonUp -= SliderOnPreviewMouseLeftButtonUpEnd;

                if (e.NewValue is ICommand)
                {
                    target.PreviewMouseLeftButtonDown += SliderOnPreviewMouseLeftButtonDown;
                    target.PreviewMouseLeftButtonUp += SliderOnPreviewMouseLeftButtonUpEnd;
                }
            }
        }

        public static void SetValueChangedEnd(DependencyObject element, ICommand value)
        {
            element.SetValue(ValueChangedEndProperty, value);
        }

        [AttachedPropertyBrowsableForType(typeof(Slider))]
        [Category("Zenvitor")]
        public static ICommand GetValueChangedEnd(DependencyObject element)
        {
            return (ICommand)element.GetValue(ValueChangedEndProperty);
        }

        /// <summary>
        /// Registered under this owner type separately from SliderExt's IsDown, so both extensions
        /// can sit on one slider without sharing the pressed flag.
        /// </summary>
        public static readonly DependencyProperty IsDownProperty =
           DependencyProperty.RegisterAttached("IsDown", typeof(bool), typeof(SliderExt1), new PropertyMetadata(false));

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

        private static void SliderOnPreviewMouseLeftButtonUpEnd(object sender, MouseButtonEventArgs e)
        {
            var target = sender as Slider;

            // A release without a preceding press on this slider does nothing.
            if (target != null && SliderExt1.GetIsDown(target))
            {
                SetIsDown(target, false);
                var cmd = SliderExt1.GetValueChangedEnd(target);
                if (cmd != null)
                {
                    // Passing the Slider lets the command read Value, Minimum, Maximum or any
                    // other property it needs.
                    cmd.Execute(target);
                }
            }
        }
    }
}
