/*
 * Attaches to a Grid and, once the grid is loaded, binds its Canvas position and its size to a
 * SegmentText data context, choosing the source properties by the segment's track type. Text
 * segments get two-way position through AnimationViewModel and one-way size from Width and Height.
 * Subtitle segments get one-way position and size from the Editor properties. The Loaded handler
 * is hooked in OnAttached and unhooked in OnDetaching.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using Zenvitor.VideoEditor.Model;

namespace Zenvitor.VideoEditor.Globals
{
    public class GridBehavior : Behavior<Grid>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            // Bindings are created in the Loaded handler, which reads the grid's DataContext at
            // that time; each Loaded event sets the same bindings again.
            this.AssociatedObject.Loaded += AssociatedObject_Loaded;
        }

        void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            // If the DataContext is not a SegmentText, or its track type is neither Text nor
            // Subtitle, no binding is set and the grid keeps its own layout values.
            if (AssociatedObject.DataContext is SegmentText)
            {
                SegmentText entity = AssociatedObject.DataContext as SegmentText;
                if (entity.TrackType == VideoEditor.Model.Track.TrackType.Text)
                {
                    System.Windows.Data.Binding canvasLeftBinding = new System.Windows.Data.Binding("AnimationViewModel.Left");
                    // TwoWay so that changing Canvas.Left on the grid writes the value back to
                    // AnimationViewModel.Left.
                    canvasLeftBinding.Mode = System.Windows.Data.BindingMode.TwoWay;
                    this.AssociatedObject.SetBinding(Canvas.LeftProperty, canvasLeftBinding);

                    System.Windows.Data.Binding canvasTopBinding = new System.Windows.Data.Binding("AnimationViewModel.Top");
                    canvasTopBinding.Mode = System.Windows.Data.BindingMode.TwoWay;
                    this.AssociatedObject.SetBinding(Canvas.TopProperty, canvasTopBinding);

                    System.Windows.Data.Binding with = new System.Windows.Data.Binding("Width.Value");
                    // OneWay: the size flows only from the model to the grid, so a change to the
                    // grid's Width is not written back.
                    with.Mode = System.Windows.Data.BindingMode.OneWay;
                    this.AssociatedObject.SetBinding(Grid.WidthProperty, with);

                    System.Windows.Data.Binding height = new System.Windows.Data.Binding("Height.Value");
                    height.Mode = System.Windows.Data.BindingMode.OneWay;
                    this.AssociatedObject.SetBinding(Grid.HeightProperty, height);
                }
                else if (entity.TrackType == VideoEditor.Model.Track.TrackType.Subtitle)
                {
                    System.Windows.Data.Binding canvasLeftBinding = new System.Windows.Data.Binding("EditorLeft.Value");
                    // Subtitle position is one-way, so changing Canvas.Left here does not update
                    // EditorLeft.
                    canvasLeftBinding.Mode = System.Windows.Data.BindingMode.OneWay;
                    this.AssociatedObject.SetBinding(Canvas.LeftProperty, canvasLeftBinding);

                    System.Windows.Data.Binding canvasTopBinding = new System.Windows.Data.Binding("EditorTop.Value");
                    canvasTopBinding.Mode = System.Windows.Data.BindingMode.OneWay;
                    this.AssociatedObject.SetBinding(Canvas.TopProperty, canvasTopBinding);

                    System.Windows.Data.Binding with = new System.Windows.Data.Binding("EditorWidth.Value");
                    with.Mode = System.Windows.Data.BindingMode.OneWay;
                    this.AssociatedObject.SetBinding(Grid.WidthProperty, with);

                    System.Windows.Data.Binding height = new System.Windows.Data.Binding("EditorHeight.Value");
                    height.Mode = System.Windows.Data.BindingMode.OneWay;
                    this.AssociatedObject.SetBinding(Grid.HeightProperty, height);
                }
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Removes the handler so that later Loaded events on the detached grid no longer set
            // bindings.
            this.AssociatedObject.Loaded -= AssociatedObject_Loaded;
        }
    }

}
