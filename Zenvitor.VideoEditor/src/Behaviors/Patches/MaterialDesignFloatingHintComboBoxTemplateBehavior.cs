/*
 * Makes a ComboBox's template root take its Background from the ComboBox. After the box loads, the
 * element named "templateRoot" has its Panel background bound to the templated parent's
 * Background. Detaching cancels the Loaded subscription and clears that binding.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interactivity;

using MahApps.Metro.Controls;


namespace Zenvitor.VideoEditor.Behaviors.Patches
{
    class MaterialDesignFloatingHintComboBoxTemplateBehavior : Behavior<ComboBox>
    {
        private CancellationTokenSource _canceller;

        protected override void OnAttached()
        {
            base.OnAttached();
            // Cancelling this token on detach ends the Loaded subscription.
            _canceller = new CancellationTokenSource();
            this.AssociatedObject.Events().Loaded
                .Subscribe(OnLoad, _canceller.Token);
        }


        private void OnLoad(System.EventArgs args)
        {
            // The template root is looked up by name only after Loaded, when the template has been
            // applied; if it is not found, nothing is bound.
            var ele = this.AssociatedObject.FindChild<FrameworkElement>("templateRoot");
            if (ele != null)
            {
                // A TemplatedParent binding only resolves when the element belongs to the
                // ComboBox's template.
                ele.SetBinding(Panel.BackgroundProperty, new Binding()
                {
                    Path = new PropertyPath(Control.BackgroundProperty),
                    RelativeSource = RelativeSource.TemplatedParent
                });
            }
        }

        protected override void OnDetaching()
        {
            if (_canceller != null)
            {
                _canceller.Cancel();
            }

            // The binding is cleared here so the element stops taking its Background from the
            // ComboBox after detach.
            var ele = this.AssociatedObject.FindChild<FrameworkElement>("templateRoot");
            if (ele != null)
            {
                BindingOperations.ClearBinding(ele, Panel.BackgroundProperty);
            }
            base.OnDetaching();
        }
    }
}
