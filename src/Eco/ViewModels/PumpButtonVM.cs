/*
 * Bindable state for one pump button: whether it is enabled, whether its panel animation plays,
 * and the command it runs. Each flag setter raises its own change notification, but Command raises
 * none when replaced.
 */
using Prism.Mvvm;
using Prism.Commands;
using Eco.Models;

namespace Eco.ViewModels
{
    class PumpButtonVM : BindableBase
    {
        bool _isButtonEnabled;
        bool _isPanelAnimationEnabled;
        public bool IsButtonEnabled
        {
            get => _isButtonEnabled;
            set
            {
                _isButtonEnabled = value;
                RaisePropertyChanged("IsButtonEnabled");
            }
        }

        public bool IsPanelAnimationEnabled
        {
            get => _isPanelAnimationEnabled;
            set
            {
                _isPanelAnimationEnabled = value;
                RaisePropertyChanged("IsPanelAnimationEnabled");
            }
        }

        public DelegateCommand Command { get; set; }
    }
}
