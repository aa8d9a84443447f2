/*
 * Holds a bindable status text and background brush. Setting the alert flag picks the brush,
 * DeepSkyBlue when true and GreenYellow when false, and the brush setter raises the Background
 * change notification.
 */
using System.Windows.Media;
using EcoConfigurationModel;
using Prism.Mvvm;

namespace Eco.ViewModels
{
    class CommandStatus : BindableBase
    {
        SolidColorBrush _background;
        bool _isAlert;
        string _text;
        public SolidColorBrush Background
        {
            get => _background;
            set
            {
                _background = value;
                RaisePropertyChanged("Background");
            }
        }

        public bool IsAlert
        {
            get => _isAlert;
            set
            {
                _isAlert = value;
                // IsAlert raises no notification of its own; bound views only learn of the change
                // through Background.
                Background = _isAlert ? Brushes.DeepSkyBlue : Brushes.GreenYellow;
            }
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                RaisePropertyChanged("Text");
            }
        }
    }
}
