/*
 * Drives preview animations for one designable item on the editor canvas. The item's current angle
 * and position arrive through the Host subscriptions. PreviewMotionCommand turns a chosen motion
 * into From/To values on animations cloned from a shared storyboard resource, and that storyboard
 * is then started. After each preview, background tasks wait two seconds and then, on the
 * dispatcher, clear IsAnimating and, for some motions, put the position or the host state back.
 * InitAnimation must run, as the constructor does, before Host is set or a motion is previewed,
 * because both use the animation fields.
 */
using Zenvitor.Media.AVS;
using Zenvitor.VideoEditor.Helper;
using Reactive.Bindings;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Zenvitor.VideoEditor.Model.Export;

namespace Zenvitor.VideoEditor.Model
{
	[CLSCompliant(false)]
	public class AnimationViewModel : DependencyObject
	{
		/// <summary>
		/// The storyboard and its animations are static, so each new instance overwrites them with
		/// its own clone; the Host subscriptions and previews of every instance use whichever clone
		/// was assigned last.
		/// </summary>
		private static Storyboard XRotate;
		public static DoubleAnimation AngleAnimation;
		public static DoubleAnimation OpacityAnimation;
		public static DoubleAnimation PartLeftAnimation;
		public static DoubleAnimation PartTopAnimation;
		private IDesigneable host;

		/// <summary>
		/// Setting the host subscribes to its reactive values. Each Angle, Top or Left change is
		/// copied into the matching dependency property and into the To of the shared animation, so
		/// a preview ends where the item sits. Angle may be absent on a host, hence the
		/// null-conditional.
		/// </summary>
		internal IDesigneable Host
		{
			get { return host; }
			set
			{
				host = value;
				host.ScaleX.Subscribe(scalex =>
				{
				});
				host.ScaleY.Subscribe(scaley =>
				{
				});
				host.Angle?.Subscribe(angle =>
				{
					Angle = angle;
					AngleAnimation.To = angle;
				});
				host.Top.Subscribe(top =>
				{
					Top = top;
					TopAnimation.To = top;
				});
				host.Left.Subscribe(left =>
				{
					Left = left;
					LeftAnimation.To = left;
				});
			}
		}

		internal ReactiveCommand<DescriptionMotion> PreviewMotionCommand { get; } = new ReactiveCommand<DescriptionMotion>();

		/// <summary>
		/// True from the start of a preview until the delayed reset in UpdateSelection.
		/// </summary>
		public ReactiveProperty<bool> IsAnimating { get; } = new ReactiveProperty<bool>();

		/// <summary>
		/// Taken by UpdateSelection's background task so that overlapping previews run their
		/// two-second waits one after another.
		/// </summary>
		public object selectionlock = new object();

		/// <summary>
		/// Registers the eight dependency properties exposed below; Opacity, ScaleX and ScaleY
		/// default to 1, the others to 0.
		/// </summary>
		static AnimationViewModel()
        {
			AngleProperty
				= DependencyProperty.Register(
					nameof(Angle), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(default(double)));

			ScaleXProperty
				= DependencyProperty.Register(
					nameof(ScaleX), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(
						1d,
						null,
						(o, value) =>
						{
							// Coercion keeps the scale finite: a value that can't be converted to
							// double, or is NaN or infinite, becomes 1, so setting ScaleX to
							// double.NaN stores 1.
							try
							{
								var scale = Convert.ToDouble(value);
								if (!double.IsNaN(scale) && !double.IsInfinity(scale))
								{
									return scale;
								}
							}catch{}
							return 1d;
						}));

			ScaleYProperty
				= DependencyProperty.Register(
					nameof(ScaleY), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(
						1d,
						null,
						(o, value) =>
						{
							// Same coercion as ScaleX: unconvertible, NaN or infinite values
							// become 1.
							try
							{
								var scale = Convert.ToDouble(value);
								if (!double.IsNaN(scale) && !double.IsInfinity(scale))
								{
									return scale;
								}
							}
							catch { }
							return 1d;
						}));
	
			TopProperty
				= DependencyProperty.Register(
					nameof(Top), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(default(double)));

			LeftProperty
				= DependencyProperty.Register(
					nameof(Left), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(default(double)));

			OpacityProperty
				= DependencyProperty.Register(
					nameof(Opacity), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(1d));

			PartLeftProperty
				= DependencyProperty.Register(
					nameof(PartLeft), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(default(double)));

			PartTopProperty
				= DependencyProperty.Register(
					nameof(PartTop), typeof(double), typeof(AnimationViewModel),
					new PropertyMetadata(default(double)));
		}

		/// <summary>
		/// Clones the storyboard resource on the UI thread so this copy's animations can be changed
		/// without touching the resource, then picks the children by position; the resource's child
		/// order must stay angle, scale X, scale Y, left, top, opacity, part left, part top.
		/// </summary>
		private void InitAnimation()
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				XRotate = (Application.Current.Resources["XRotateStoryboard"] as Storyboard).Clone();
				AngleAnimation = XRotate.Children[0] as DoubleAnimation;
				ScaleXAnimation = XRotate.Children[1] as DoubleAnimation;
				ScaleYAnimation = XRotate.Children[2] as DoubleAnimation;
				LeftAnimation = XRotate.Children[3] as DoubleAnimation;
				TopAnimation = XRotate.Children[4] as DoubleAnimation;
				OpacityAnimation = XRotate.Children[5] as DoubleAnimation;
				PartLeftAnimation = XRotate.Children[6] as DoubleAnimation;
				PartTopAnimation = XRotate.Children[7] as DoubleAnimation;
			});
		}

		/// <summary>
		/// Animations are initialised before the subscription, so the first command execution
		/// already finds them set.
		/// </summary>
		public AnimationViewModel()
		{
			InitAnimation();
			PreviewMotionCommand.Subscribe(motion =>
			{
				RotateExecute(motion);
			});
		}
		public static DoubleAnimation ScaleXAnimation;

		public static DoubleAnimation ScaleYAnimation;

		public static DoubleAnimation LeftAnimation;

		public static DoubleAnimation TopAnimation;

		/// <summary>
		/// Makes the angle animation run by -10 from its start value and begins the storyboard with
		/// whatever children it currently holds.
		/// </summary>
		private void LeftRotateExecute()
        {
            AngleAnimation.By = -10;
            XRotate.Begin();
        }

		/// <summary>
		/// Builds and starts one preview: points every animation at this instance, empties the
		/// storyboard, adds only the animations the motion needs with From/To computed from the
		/// output frame size and the item's size and position, then starts the delayed bookkeeping
		/// and begins the storyboard.
		/// </summary>
		private void RotateExecute(DescriptionMotion motion)
        {
            Storyboard.SetTarget(AngleAnimation,this);
            Storyboard.SetTarget(ScaleXAnimation,this);
            Storyboard.SetTarget(ScaleYAnimation,this);
            Storyboard.SetTarget(LeftAnimation,this);
            Storyboard.SetTarget(TopAnimation,this);
			Storyboard.SetTarget(OpacityAnimation, this);
			Storyboard.SetTarget(PartLeftAnimation, this);
			Storyboard.SetTarget(PartTopAnimation, this);
            // Clearing drops the previous motion's animations; the fields still reference them, so
            // they can be re-added below.
            XRotate.Children.Clear();
			var renderingSize = OutputMedia.Current.Value.RenderingSize;
			Size size;
			// Text segments report their size through RenderSize(); other hosts use their Width
			// and Height values. Negative item sizes below put a start point just off the left or
			// top edge.
			if (Host is SegmentText)
			{
				var renderSize = (Host as SegmentText).RenderSize();
				size = new Size(renderSize.Width,renderSize.Height);
			}
			else
			{
				size = new Size(host.Width.Value,host.Height.Value);
			}
			// Set only by the text ZoomOut case, which asks the host to restore itself after the
			// delay.
			var needReset = false;
			if (motion.Data is MotionEffectType)
			{
				// Records the chosen picture motion by its enum name before the animation is
				// built.
				BehaviorHelper.PictureMotionPreview.SetData("VicePictureMotionClicked",((MotionEffectType)motion.Data).ToString());
				switch ((MotionEffectType)motion.Data)
				{
					// Enters from below the frame: with a 1080-high frame and Top 200, Top
					// animates 1080 → 200.
					case MotionEffectType.MoveUp:
						TopAnimation.From = renderingSize.Height;
						TopAnimation.To = Host.Top.Value;
						XRotate.Children.Add(TopAnimation);
			
						break;
					// Enters from above: starting at minus the item height puts it just outside
					// the top edge, so a 150-high item animates from -150 to its Top.
					case MotionEffectType.MoveDown:
						TopAnimation.From = -size.Height;
						TopAnimation.To = host.Top.Value;
						XRotate.Children.Add(TopAnimation);
			
						break;
					case MotionEffectType.MoveLeft:
						LeftAnimation.From = renderingSize.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);
			
						break;
					case MotionEffectType.MoveRight:
						LeftAnimation.From = -size.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);
			
						break;
					// Diagonal moves combine one horizontal and one vertical animation, with the
					// same start rules as the single-direction cases.
					case MotionEffectType.MoveLeftDown:
						LeftAnimation.From = renderingSize.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);
						TopAnimation.From = -size.Height;
						TopAnimation.To = host.Top.Value;
						XRotate.Children.Add(TopAnimation);
			
						break;
					case MotionEffectType.MoveLeftUp:
						TopAnimation.From = renderingSize.Height;
						TopAnimation.To = Host.Top.Value;
						XRotate.Children.Add(TopAnimation);
						LeftAnimation.From = renderingSize.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);
			
						break;
					case MotionEffectType.MoveRightDown:
						LeftAnimation.From = -size.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);
						TopAnimation.From = -size.Height;
						TopAnimation.To = host.Top.Value;
						XRotate.Children.Add(TopAnimation);
			
						break;
					case MotionEffectType.MoveRightUp:
						LeftAnimation.From = -size.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);
						TopAnimation.From = renderingSize.Height;
						TopAnimation.To = Host.Top.Value;
						XRotate.Children.Add(TopAnimation);
			
						break;
					// Scales to full size from 1/1.2, about 0.833; ZoomOut does the reverse,
					// starting at 1.2.
					case MotionEffectType.ZoomIn:
						XRotate.Children.Add(ScaleXAnimation);
						XRotate.Children.Add(ScaleYAnimation);
						ScaleXAnimation.To = 1;
						ScaleYAnimation.To = 1;
						ScaleXAnimation.From = ScaleXAnimation.To / 1.2;
						ScaleYAnimation.From = ScaleXAnimation.To / 1.2;
			
						break;
					case MotionEffectType.ZoomOut:
						XRotate.Children.Add(ScaleXAnimation);
						XRotate.Children.Add(ScaleYAnimation);
						ScaleXAnimation.To = 1;
						ScaleYAnimation.To = 1;
						ScaleXAnimation.From = ScaleXAnimation.To * 1.2;
						ScaleYAnimation.From = ScaleXAnimation.To * 1.2;
			
						break;
					// Ends at the host's angle, or this object's Angle when the host has none, and
					// starts 45 degrees before it: an angle of 30 gives -15 → 30. The
					// counter-clockwise case starts 45 after.
					case MotionEffectType.RotateClock45:
						XRotate.Children.Add(AngleAnimation);
						AngleAnimation.To = Host.Angle?.Value ?? Angle;
						AngleAnimation.From = AngleAnimation.To - 45;
			
						break;
					case MotionEffectType.RotateCounterClock45:
						XRotate.Children.Add(AngleAnimation);
						AngleAnimation.To = Host.Angle?.Value ?? Angle;
						AngleAnimation.From = AngleAnimation.To + 45;
			
						break;
				}
			}
			else
			{
				// Any data that is not a MotionEffectType is treated as a text watermark motion.
				switch ((TextWarterMarkMoTionType)motion.Data)
				{
					case TextWarterMarkMoTionType.MoveUp:
						TopAnimation.From = renderingSize.Height;
						TopAnimation.To = Host.Top.Value;
						XRotate.Children.Add(TopAnimation);

						break;
					case TextWarterMarkMoTionType.MoveDown:
						TopAnimation.From = -size.Height;
						TopAnimation.To = host.Top.Value;
						XRotate.Children.Add(TopAnimation);
						break;
					case TextWarterMarkMoTionType.MoveLeft:
						LeftAnimation.From = renderingSize.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);

						break;
					case TextWarterMarkMoTionType.MoveRight:
						LeftAnimation.From = -size.Width;
						LeftAnimation.To = host.Left.Value;
						XRotate.Children.Add(LeftAnimation);

						break;
					// Rolling motions cross the whole frame instead of stopping at the item:
					// UpRoll with a 1080-high frame and 50-high text goes 1080 → -150. Restore
					// snapshots Top and Left now and writes them back two seconds later.
					case TextWarterMarkMoTionType.UpRoll:
						TopAnimation.From = renderingSize.Height;
						TopAnimation.To = -size.Height * 3;
						XRotate.Children.Add(TopAnimation);
						Restore();
						break;
					case TextWarterMarkMoTionType.DownRoll:
						TopAnimation.From = -size.Height * 2;
						TopAnimation.To = renderingSize.Height + size.Height;
						LeftAnimation.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
						XRotate.Children.Add(TopAnimation);
						Restore();
						break;
					case TextWarterMarkMoTionType.LeftRoll:
						LeftAnimation.From = renderingSize.Width;
						LeftAnimation.To = -size.Width * 2;
						XRotate.Children.Add(LeftAnimation);
						Restore();
						break;
					case TextWarterMarkMoTionType.RightRoll:
						LeftAnimation.From = -size.Width;
						LeftAnimation.To = renderingSize.Width;
						XRotate.Children.Add(LeftAnimation);
						Restore();
						break;
					// Text zooms use a factor of 2: ZoomIn grows from 0.5 to 1.
					case TextWarterMarkMoTionType.ZoomIn:
						XRotate.Children.Add(ScaleXAnimation);
						XRotate.Children.Add(ScaleYAnimation);
						ScaleXAnimation.To = 1;
						ScaleYAnimation.To = 1;
						ScaleXAnimation.From = ScaleXAnimation.To / 2;
						ScaleYAnimation.From = ScaleYAnimation.To / 2;
						break;
					// Shrinks from 2 to 1 and tells the host the animation has begun; needReset
					// makes UpdateSelection call AnimationRestore once the delay ends.
					case TextWarterMarkMoTionType.ZoomOut:
						XRotate.Children.Add(ScaleXAnimation);
						XRotate.Children.Add(ScaleYAnimation);
						ScaleXAnimation.To = 1;
						ScaleYAnimation.To = 1;
						ScaleXAnimation.From = ScaleXAnimation.To * 2;
						ScaleYAnimation.From = ScaleYAnimation.To * 2;
						Host.AnimationBegin();
						needReset = true;
						break;
					// Full turn ending at the host angle; this case reads Host.Angle.Value
					// directly, so it needs a host that provides an angle.
					case TextWarterMarkMoTionType.RotateClock360:
						XRotate.Children.Add(AngleAnimation);
						AngleAnimation.To = Host.Angle.Value;
						AngleAnimation.From = AngleAnimation.To - 360;
						break;
					case TextWarterMarkMoTionType.RotateCounterClock360:
						XRotate.Children.Add(AngleAnimation);
						AngleAnimation.To = Host.Angle.Value;
						AngleAnimation.From = AngleAnimation.To + 360;
						break;
					// Fades opacity from 0.2 up to fully opaque.
					case TextWarterMarkMoTionType.FadeIO:
						OpacityAnimation.From = 0.2;
						OpacityAnimation.To = 1;
						XRotate.Children.Add(OpacityAnimation);
						break;
					// Part-to-whole motions slide PartLeft or PartTop from one item width or
					// height away back to the resting offset 0.
					case TextWarterMarkMoTionType.LeftPartToWhole:
						PartLeftAnimation.From = -size.Width;
						PartLeftAnimation.To = 0;
						XRotate.Children.Add(PartLeftAnimation);
						break;
					case TextWarterMarkMoTionType.RightPartToWhole:
						PartLeftAnimation.From = size.Width;
						PartLeftAnimation.To = 0;
						XRotate.Children.Add(PartLeftAnimation);
						break;
					case TextWarterMarkMoTionType.UpPartToWhole:
						PartTopAnimation.From = size.Height;
						PartTopAnimation.To = 0;
						XRotate.Children.Add(PartTopAnimation);
						break;
					case TextWarterMarkMoTionType.DownPartToWhole:
						PartTopAnimation.From = -size.Height;
						PartTopAnimation.To = 0;
						XRotate.Children.Add(PartTopAnimation);
						break;


				}
			}
            // Bookkeeping starts before Begin so that IsAnimating is already true while the
            // storyboard runs.
            UpdateSelection(needReset);
            XRotate.Begin();
		}

        /// <summary>
        /// Marks the preview as running. On a pool thread it then waits two seconds under
        /// selectionlock and switches to the dispatcher at Send priority to clear IsAnimating and,
        /// if asked, restore the host. Because of the lock, a preview started during the wait
        /// begins its own two seconds only after the earlier one ends.
        /// </summary>
        private void UpdateSelection(bool needreset = false)
        {
            this.IsAnimating.Value = true;
            Task.Run(() =>
            {
                lock (selectionlock)
                {
                    Thread.Sleep(2000);
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
                    {
                        this.IsAnimating.Value = false;
                        if (needreset)
                            Host.AnimationRestore();
                    }));
                }
            });
        }

	    /// <summary>
	    /// Takes its snapshot when called, before the storyboard begins. No lock is taken, so
	    /// overlapping rolls each restore their own snapshot.
	    /// </summary>
	    private void Restore()
	    {
			var savedTop = this.Top;
			var savedLeft = this.Left;
	        Task.Run(() =>
	        {
	            Thread.Sleep(2000);
	            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, new Action(() =>
	            {
	                this.Top = savedTop;
	                this.Left = savedLeft;
	            }));
	        });
	    }

	    #region DependencyProperty

		public static readonly DependencyProperty AngleProperty;

		public static readonly DependencyProperty ScaleXProperty;

        public static readonly DependencyProperty ScaleYProperty;

        public static readonly DependencyProperty TopProperty;

        public static readonly DependencyProperty LeftProperty;
		
		public static readonly DependencyProperty OpacityProperty;

		public static readonly DependencyProperty PartLeftProperty;

		public static readonly DependencyProperty PartTopProperty;

		public double Angle
        {
            get { return (double) GetValue(AngleProperty); }
            set { SetValue(AngleProperty, value); }
        }

		public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        public double Top
        {
            get { return (double)GetValue(TopProperty); }
            set { SetValue(TopProperty, value); }
        }

        public double Left
        {
            get { return (double)GetValue(LeftProperty); }
            set { SetValue(LeftProperty, value); }
        }
		public double Opacity
		{
			get { return (double)GetValue(OpacityProperty); }
			set { SetValue(OpacityProperty, value); }
		}

		/// <summary>
		/// PartLeft and PartTop hold offsets that the part-to-whole motions animate back to 0.
		/// </summary>
		public double PartLeft
		{
			get { return (double)GetValue(PartLeftProperty); }
			set { SetValue(PartLeftProperty, value); }
		}

		public double PartTop
		{
			get { return (double)GetValue(PartTopProperty); }
			set { SetValue(PartTopProperty, value); }
		}

        #endregion
    }
}
