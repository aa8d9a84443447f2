/*
 * Defines an order-setup result type and a user control that exposes a value with lower and upper
 * bounds.
 */
using System.Windows.Controls;

namespace Eco.Resources.Controls
{
    public class OrderSetupResult
    {
        public int Value { get; set; }

        public int Price { get; set; }

        public bool IsMoney { get; set; }
    }

    public partial class Updown : UserControl
    {
        private int _value;
        public int Value  { get => _value; set => _value = value; }

        private int _minValue = 0;
        public int MinValue { get => _minValue; set => _minValue = value; }

        private int _maxValue;
        public int MaxValue { get => _maxValue; set => _maxValue = value; }

        public Updown()
        {
            this.InitializeComponent();
            // Makes the control its own binding source, so bindings without an explicit source
            // resolve against this control's properties.
            this.DataContext = this;   
        }
    }
}
