/*
 * A TextBox for numeric entry. Its template is expected to provide increment and decrement
 * buttons, and it has Maximum, Minimum and step properties. Pressing Enter moves focus to
 * NextControl and selects that control's text when it is a TextBox. When IsCheckValue is true,
 * every change to Text passes through OnPropertyChanged. That handler rewrites the text to an
 * all-digit value within Minimum..Maximum, and each assignment it makes runs the handler again on
 * the corrected text. OnApplyTemplate keeps the two button fields pointing at the current
 * template's parts.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Zenvitor.VideoEditor.Controls
{
    /// <summary>
    /// These names must match the buttons' names in the control template. A missing or non-Button
    /// part simply leaves the matching field null.
    /// </summary>
    [TemplatePart(Name = PART_IncrementButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_DecrementButton, Type = typeof(Button))]
    public class NumberUpDown : TextBox
    {
        public const string PART_IncrementButton = "PART_IncrementButton";
        public const string PART_DecrementButton = "PART_DecrementButton";

        /// <summary>
        /// These keep the buttons from the last applied template so their handlers can be detached
        /// if the template changes.
        /// </summary>
        private Button incrementButton;
        private Button decrementButton;

        //follow control
        public static readonly DependencyProperty NextControlProperty =
            DependencyProperty.Register("NextControl", typeof(Control), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        // isOpeateEnable属性
        public static readonly DependencyProperty IsOpeateEnableProperty =
            DependencyProperty.Register("IsOpeateEnable", typeof(bool), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata(true,
            FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        //是否检查值
        public static readonly DependencyProperty IsCheckValueProperty =
            DependencyProperty.Register("IsCheckValue", typeof(bool), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsRender));

        // number 类型
        public static readonly DependencyProperty NumberTypeProperty =
            DependencyProperty.Register("NumberType", typeof(int), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata(0));

        // 最大边界值
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata((double)0), IsValidReading);

        //最小边界值
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata((double)0), IsValidReading);

        //步长
        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register("SmallChange", typeof(double), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata((double)1), IsValidReading);

        /// <summary>
        /// Registered with an empty default and, unlike the numeric properties, without validation
        /// or layout flags.
        /// </summary>
        public static readonly DependencyProperty DescriptionTextProperty =
            DependencyProperty.Register("DescriptionText", typeof(string), typeof(NumberUpDown),
                           new FrameworkPropertyMetadata(""));

        /// <summary>
        /// The look of the control, including any increment and decrement parts, comes from a style
        /// keyed on NumberUpDown rather than on TextBox.
        /// </summary>
        static NumberUpDown()
        {
            //Override the metedata of the DefaultStyleKeyProperty because we're creating
            //a CustomControl
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(NumberUpDown), new FrameworkPropertyMetadata(typeof(NumberUpDown)));
        }

        public NumberUpDown()
        {
            this.KeyDown += new KeyEventHandler(NumberUpDown_KeyDown);
        }

        void NumberUpDown_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter only moves focus when NextControl is set. The event is not marked handled, so
            // it keeps routing.
            if (e.Key == Key.Return && NextControl != null)
            {
                NextControl.Focus();

                // Selecting all lets the next typed value replace what the target box holds.
                if (NextControl is TextBox)
                {
                    (NextControl as TextBox).SelectAll();
                }
            }
        }

        public Control NextControl
        {
            get
            {
                return (Control)this.GetValue(NextControlProperty);
            }
            set
            {
                SetValue(NextControlProperty, value);
            }
        }
        public bool IsOpeateEnable
        {
            get
            {
                return (bool)this.GetValue(IsOpeateEnableProperty);
            }
            set
            {
                SetValue(IsOpeateEnableProperty, value);
            }
        }
        /// <summary>
        /// Defaults to false. When true, OnPropertyChanged corrects every Text change.
        /// </summary>
        public bool IsCheckValue
        {
            get
            {
                return (bool)this.GetValue(IsCheckValueProperty);
            }
            set
            {
                SetValue(IsCheckValueProperty, value);
            }
        }

        public Int32 NumberType
        {
            get
            {
                return (Int32)this.GetValue(NumberTypeProperty);
            }
            set
            {
                SetValue(NumberTypeProperty, value);
            }
        }

        /// <summary>
        /// Defaults to 0, so with IsCheckValue on and no Maximum set, any entry above 0 is clamped
        /// to 0.
        /// </summary>
        public Double Maximum
        {
            get
            {
                return (Double)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }

        public Double Minimum
        {
            get
            {
                return (Double)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }

        /// <summary>
        /// Defaults to 1. IsValidReading rejects negatives here too.
        /// </summary>
        public Double SmallChange
        {
            get
            {
                return (Double)GetValue(SmallChangeProperty);
            }
            set
            {
                SetValue(SmallChangeProperty, value);
            }
        }

        public String DescriptionText
        {
            get
            {
                return (String)GetValue(DescriptionTextProperty);
            }
            set
            {
                SetValue(DescriptionTextProperty, value);
            }
        }

        /// <summary>
        /// Validates the specified values.
        /// </summary>
        /// <param name="value">The value.</param>
        private static Boolean IsValidReading(Object value)
        {
            // This is the validate callback for Maximum, Minimum and SmallChange. A negative value
            // makes SetValue throw ArgumentException, so none of these can go below 0.
            return (Convert.ToDouble(value) >= 0);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Detaching first keeps a re-applied template from leaving handlers on buttons from
            // the previous one.
            if (incrementButton != null)
            {
                incrementButton.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(IncrementButton_MouseLeftButtonDown));
            }

            incrementButton = GetTemplateChild(PART_IncrementButton) as Button;

            if (incrementButton != null)
            {
                // handledEventsToo is true because Button marks MouseLeftButtonDown as handled for
                // its own click logic. A normal handler would never be called.
                incrementButton.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(IncrementButton_MouseLeftButtonDown), true);
            }

            if (decrementButton != null)
            {
                decrementButton.RemoveHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(DecrementButton_MouseLeftButtonDown));
            }

            decrementButton = GetTemplateChild(PART_DecrementButton) as Button;

            if (decrementButton != null)
            {
                decrementButton.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(DecrementButton_MouseLeftButtonDown), true);
            }
        }

        /// <summary>
        /// Example with Minimum 0 and Maximum 100. A blank entry becomes "0". Going from "12" to
        /// "12a" reverts to "12". "150" is clamped to "100". "007" is rewritten as "7". Since
        /// char.IsDigit accepts digits only, '-' and '.' count as non-numeric, so negative and
        /// decimal entries are rejected.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (IsCheckValue)
            {
                if (e.Property.Name == "Text")
                {
                    if (string.IsNullOrWhiteSpace(e.NewValue.ToString()))
                    {
                        this.Text = this.Minimum.ToString();
                        // The caret moves to the end so typing continues after the refilled
                        // minimum.
                        this.CaretIndex = Text.Length;
                        return;
                    }

                    var newDigits = (string.IsNullOrWhiteSpace(e.NewValue.ToString())) || (e.NewValue.ToString().Any(o => !char.IsDigit(o))) ? "" : e.NewValue.ToString();
                    var oldDigits = (string.IsNullOrWhiteSpace(e.OldValue.ToString())) || (e.OldValue.ToString().Any(o => !char.IsDigit(o))) ? "" : e.OldValue.ToString();
                    // Neither the old nor the new text is all digits, so there is nothing to keep
                    // and the text falls back to Minimum.
                    if (newDigits == "" && oldDigits == "")
                    {
                        this.Text = this.Minimum.ToString();
                        return;
                    }
                    // The new text has a non-digit, so the last all-digit text is restored.
                    if (newDigits == "")
                    {
                        this.Text = oldDigits;
                        return;
                    }
                    if (Convert.ToDouble(e.NewValue) > this.Maximum)
                    {
                        this.Text = Convert.ToDouble(this.Maximum).ToString();
                    }
                    if (Convert.ToDouble(e.NewValue) < this.Minimum)
                    {
                        this.Text = Convert.ToDouble(this.Minimum).ToString();
                    }

                    // This normalizes the numeric text form, such as dropping leading zeros, by
                    // round-tripping through double.
                    if (Convert.ToDouble(e.NewValue).ToString() != e.NewValue.ToString())
                    {
                        this.Text = Convert.ToDouble(e.NewValue).ToString();
                    }
                }
            }
        }

        private void DecrementButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }
        private void IncrementButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
