// Stand-in for the Xceed Extended WPF Toolkit, which no registry here serves: the DecimalUpDown that
// MainMenu.xaml uses (xmlns http://schemas.xceed.com/wpf/xaml/toolkit), a text box with a bindable decimal Value.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A plain TextBox with no spin buttons, Increment, Minimum or Maximum, unlike the toolkit's
    /// DecimalUpDown, which spins and clamps its Value to that range.
    /// </summary>
    public class DecimalUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(decimal?), typeof(DecimalUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public decimal? Value
        {
            get => (decimal?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (DecimalUpDown)d;
            var text = ((decimal?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            if (box.Text != text)
                box.Text = text;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (decimal.TryParse(Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value))
                Value = value;
        }
    }
}
