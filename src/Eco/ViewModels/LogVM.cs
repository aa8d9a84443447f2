/*
 * Collects log text for display. Assigning Log appends to the buffer and raises a notification,
 * and the getter returns everything collected so far. One command clears the buffer; the other
 * writes its contents to a text file chosen in a save dialog.
 */
using System.Linq;
using System.Text;
using Eco.Models;
using System.IO;
using Prism.Mvvm;
using Prism.Commands;

namespace Eco.ViewModels
{
    class LogVM : BindableBase
    {
        StringBuilder _log;
        public DelegateCommand clearLog { get; set; }
        public DelegateCommand SaveLogToFileDialogShow { get; set; }
        public LogVM()
        {
            _log = new StringBuilder();
            clearLog = new DelegateCommand(() => { _log.Clear();  RaisePropertyChanged("Log"); });
            SaveLogToFileDialogShow = new DelegateCommand(() =>
            {
                DialogService dialogService = new DialogService();
                if (dialogService.SaveFileDialog("text files (*.txt)|*.txt")) File.WriteAllText(dialogService.FilePath, _log.ToString());
                
            });
        }
        public string Log
        {
            get
            {
                return _log.ToString();
            }
            set
            {
				// Assignment appends rather than replaces, so callers must supply their own line
				// breaks.
				_log.Append(value);
                RaisePropertyChanged("Log");
            }
        }
    }
}
