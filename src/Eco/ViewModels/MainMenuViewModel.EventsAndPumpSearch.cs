/*
 * Implements the event-log, controller-clock, pump-search and parameter-filter parts of the main
 * menu view model. Event reading and clock correction go through the shared Controller with the
 * selected port, baud rate and device address. Pump search opens its own PumpIssueModel on the
 * selected port and polls addresses in a background task. The event and clock commands share
 * AllButtonEnable as a busy flag: each returns at once if it is false, clears it while working and
 * sets it back at the end. Read events can be exported to an .xlsx file, found pumps can replace
 * the Pumps list, and the parameter list view is filtered by a keyword.
 */
using Eco.Models;
using Eco.Models.Analizer;
using Eco.Models.Parameters;
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Eco.Resources.Controls;
using System.IO;
using DocumentFormat.OpenXml;
using System.Data;
using DocumentFormat.OpenXml.Packaging;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;
using System.Windows.Media.Converters;
using System.CodeDom;
using System.Threading;
using System.IO.Ports;
using System.Windows.Controls;
using System.Threading.Tasks;
using static Eco.Models.EcoControllerModel;
using System.Windows.Documents;
using static System.Net.Mime.MediaTypeNames;

namespace Eco.ViewModels
{
    internal partial class MainMenuViewModel : BindableBase
    {
        /// <summary>
        /// Reference table pairing each GP510 error code with its Eco2 code and a description; it
        /// stays null until InitErrorDescription runs.
        /// </summary>
        public ObservableCollection<ErrorDescriptionVM> ErrorDescriptionList { get; set; }
        public void InitErrorDescription()
        {
            // A new collection is assigned rather than an existing one being filled, and the
            // setter raises no change notification, so a binding read before this call will not
            // see the table.
            ErrorDescriptionList = new ObservableCollection<ErrorDescriptionVM>()
            {
                new ErrorDescriptionVM(){Gp510err="E-01", Eco2err="E-01", Description="Превышение максимального кол-ва импульсов обратного вращения датчика импульсов"},
                new ErrorDescriptionVM(){Gp510err="E-02", Eco2err="E-02", Description="Превышение максимального допустимого кол-ва ошибок датчика импульсов (Канал А)"},
                new ErrorDescriptionVM(){Gp510err="E-03", Eco2err="E-03", Description="Превышение максимального допустимого кол-ва ошибок датчика импульсов (Канал B)"},
                new ErrorDescriptionVM(){Gp510err="E-04", Eco2err="E-04", Description="Отпуск остановлен системой управления"},
                new ErrorDescriptionVM(){Gp510err="E-05", Eco2err="E-05", Description="Отпуск остановлен по отсутствию налива нефтепродукта"},
                new ErrorDescriptionVM(){Gp510err="E-06", Eco2err="E-06", Description="Остановка отпуска по неисправности шины CAN"},
                new ErrorDescriptionVM(){Gp510err="E-07", Eco2err="E-07", Description="Предыдущий отпуск был прерван отключением питания контролера"},
                new ErrorDescriptionVM(){Gp510err="E-08", Eco2err="E-08", Description="Остановка отпуска по таймауту связи с системой управления"},
                new ErrorDescriptionVM(){Gp510err="E-10", Eco2err="E-10", Description="Остановка по отсутствию налива по одной из гидроветвей комбинированного канала"},
                new ErrorDescriptionVM(){Gp510err="E-21", Eco2err="F-01", Description="Ошибка восстановления суммарных счётчиков"},
                new ErrorDescriptionVM(){Gp510err="E-22", Eco2err="F-02", Description="Ошибка восстановления исходного состояния"},
                new ErrorDescriptionVM(){Gp510err="E-23", Eco2err="F-03", Description="Ошибка восстановления основных параметров контроллера"},
                new ErrorDescriptionVM(){Gp510err="E-24", Eco2err="F-04", Description="Ошибка восстановления параметров связи"},
                new ErrorDescriptionVM(){Gp510err="E-25", Eco2err="F-05", Description="Ошибка восстановления параметров отображения информации"},
                new ErrorDescriptionVM(){Gp510err="E-26", Eco2err="F-06", Description="Ошибка восстановлении параметров датчиков"},
                new ErrorDescriptionVM(){Gp510err="E-27", Eco2err="F-07", Description="Ошибка восстановления параметров таймаутов отпуска"},
                new ErrorDescriptionVM(){Gp510err="E-28", Eco2err="F-08", Description="Ошибка восстановления тарировочных коэффициентов"},
                new ErrorDescriptionVM(){Gp510err="E-29", Eco2err="F-09", Description="Ошибка восстановления параметров доз снижения"},
                new ErrorDescriptionVM(){Gp510err="E-30", Eco2err="F-0A", Description="Ошибка связи с модулем расширения адрес 0"},
                new ErrorDescriptionVM(){Gp510err="E-31", Eco2err="F-0b", Description="Ошибка связи с модулем расширения адрес 1"},
                new ErrorDescriptionVM(){Gp510err="E-32", Eco2err="F-0C", Description="Ошибка связи с модулем расширения адрес 2"},
                new ErrorDescriptionVM(){Gp510err="E-33", Eco2err="F-0d", Description="Ошибка связи с модулем расширения адрес 3"},
                new ErrorDescriptionVM(){Gp510err="E-34", Eco2err="F-0E", Description="Ошибка связи с модулем расширения адрес 4"},
                new ErrorDescriptionVM(){Gp510err="E-35", Eco2err="F-0F", Description="Ошибка восстановления параметров \"только чтения\""},
                new ErrorDescriptionVM(){Gp510err="E-36", Eco2err="F-10", Description="Ошибка восстановления параметров кол-ва импульсов на литр"},
                new ErrorDescriptionVM(){Gp510err="E-37", Eco2err="F-11", Description="Ошибка неверное время RTC"},
                new ErrorDescriptionVM(){Gp510err="E-38", Eco2err="F-12", Description="Неисправность flash памяти"},
                new ErrorDescriptionVM(){Gp510err="E-39", Eco2err="F-13", Description="Несовместимость с метрологической частью ПО"},
                new ErrorDescriptionVM(){Gp510err="E-45", Eco2err="", Description="Неисправность блока питания ДИ"},
            };
        }
        /// <summary>
        /// Filled by ReadEvents and read by CreateEventReport; ReadEvents swaps in a new instance,
        /// which is why it raises the change notification by hand.
        /// </summary>
        public ObservableCollection<EventBaseVM> EventList { get; set; } = new ObservableCollection<EventBaseVM>();
        public DelegateCommand ReadEvents { get; set; }
        public DelegateCommand SaveToXlsx { get; set; }
        /// <summary>
        /// Creates the ReadEvents, CorrectTime and SaveToXlsx commands; they stay null until this
        /// runs.
        /// </summary>
        private void InitEvents()
        {
            ReadEvents = new DelegateCommand(async () =>
            {
                // Busy guard shared with the other controller commands: a click while another
                // operation is running returns without doing anything.
                if (!AllButtonEnable)
                    return;
                AllButtonEnable = false;
                ReadEventStatus = "Определение кол-ва событий";
                // A fresh collection is handed to the controller to be filled, so events from a
                // previous read are not mixed in with the new ones.
                EventList = new ObservableCollection<EventBaseVM>();
                // The callback turns each progress value into status text, e.g. 40 becomes "Чтение
                // событий: 40%"; the returned object carries Result and the Description shown on
                // failure.
                var result = await Controller.ReadAllEvents(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, EventList, (z) => { ReadEventStatus = $"Чтение событий: {z}%"; });
                // Needed because EventList has no notifying setter; without it the view keeps
                // showing the previous collection.
                RaisePropertyChanged("EventList");
                if (!result.Result)
                    Eco.Resources.Controls.Messagebox.Show("Журнал событий", result.Description, MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                AllButtonEnable = true;
                // Clearing the status lets the view drop the progress text once reading has
                // finished.
                ReadEventStatus = null;
            });

            CorrectTime = new DelegateCommand(async () =>
            {
                if (!AllButtonEnable)
                    return;
                AllButtonEnable = false;
                // The controller clock is read first so the user can see it before deciding; if
                // reading fails, its description is shown and nothing is written.
                var time = await Controller.GetDateTime(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress);
                if(time.result)
                {
                    if(Eco.Resources.Controls.Messagebox.Show("Коррекция времени", $"Текущее время в контроллере: {time.time:yyyy-MM-dd HH:mm}.\r\nСкорректировать время?",MessageBoxButton.YesNo, Eco.Resources.Controls.Messagebox.MessageType.ConfirmationWithYesNo)  == MessageBoxResult.Yes)
                    {
                        // The correction is sent with the user's Password; if the controller
                        // refuses, the result's description is what the error box shows.
                        var result = await Controller.CorrectDateTime(SelectedPort, int.Parse(SelectedBaud), SelectedDeviceAddress, Password);
                        if (result.result)
                            Eco.Resources.Controls.Messagebox.Show("Коррекция времени", $"Коррекция времени произведена успешно", MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Information);
                        else
                            Eco.Resources.Controls.Messagebox.Show("Коррекция времени", result.description, MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                    }
                }

                else
                {
                    Eco.Resources.Controls.Messagebox.Show("Коррекция времени", time.description, MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                }

                // Reached on every path, including when the user answers No, so the buttons are
                // always re-enabled after a normal run.
                AllButtonEnable = true;
            });

            SaveToXlsx = new DelegateCommand(() =>
            {
                if (!AllButtonEnable)
                    return;
                AllButtonEnable = false;
                // An empty log is reported as an error instead of writing a file that would hold
                // only the header row.
                if (EventList.Any())
                {
                    DialogService d = new DialogService();
                    // Proceeds only when the dialog reports that a file was chosen; FilePath then
                    // holds that choice.
                    if (d.SaveFileDialog("Excel files (*.xlsx)|*.xlsx"))
                    {
                        try
                        {
                            // Any existing file at the chosen path is removed before the
                            // spreadsheet package is created there.
                            if (File.Exists(d.FilePath))
                                File.Delete(d.FilePath);
                            CreateEventReport(d.FilePath);
                        }
                        catch (Exception e)
                        {
                            // A failure while deleting or writing is shown to the user instead of
                            // leaving the command.
                            Eco.Resources.Controls.Messagebox.Show("Журнал событий", e.Message, MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                        }
                    }
                }
                
                else
                {
                    Eco.Resources.Controls.Messagebox.Show("Журнал событий", "Журнал событий пуст", MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                }
                AllButtonEnable = true;

            });
        }
        /// <summary>
        /// Writes EventList into a new workbook with one sheet named События: a header row, then
        /// one row per event in list order. Columns are a running number, the event time, type,
        /// hose and description. Cells carry no cell references, so each cell's column comes only
        /// from the order in which it is appended to its row.
        /// </summary>
        public void CreateEventReport(string filePath)
        {
            //  Open a SpreadsheetDocument for writing (creates a new file)
            using (SpreadsheetDocument spreadsheetDoc = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
            {
                //  workbook
                WorkbookPart workbookPart = spreadsheetDoc.AddWorkbookPart();
                workbookPart.Workbook = new Spreadsheet.Workbook();

                //  worksheet
                WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // The worksheet starts with an empty SheetData element, which is fetched back
                // below to receive the rows.
                worksheetPart.Worksheet = new Spreadsheet.Worksheet(new Spreadsheet.SheetData());

                //  Add Sheets to the Workbook.
                Spreadsheet.Sheets sheets = spreadsheetDoc.WorkbookPart.Workbook.AppendChild<Spreadsheet.Sheets>(new Spreadsheet.Sheets());

                //  Append a new worksheet and associate it with the workbook.
                Spreadsheet.Sheet sheet = new Spreadsheet.Sheet()
                {
                    Id = spreadsheetDoc.WorkbookPart.GetIdOfPart(worksheetPart),
                    SheetId = 1,
                    Name = "События"
                };
                // Linking the sheet through the relationship id of the worksheet part is what ties
                // the worksheet into the workbook; SheetId 1 is its only sheet.
                sheets.Append(sheet);

                //  worksheet data
                Spreadsheet.SheetData sheetData = worksheetPart.Worksheet.GetFirstChild<Spreadsheet.SheetData>();

                //  Заголовки
                Spreadsheet.Row header = new Spreadsheet.Row();
                // Header cells are plain string values, appended in the same order as the data
                // cells below so the columns line up.
                header.AppendChild(new Spreadsheet.Cell
                {
                    DataType = Spreadsheet.CellValues.String,
                    CellValue = new Spreadsheet.CellValue("№")
                });
                header.AppendChild(new Spreadsheet.Cell
                {
                    DataType = Spreadsheet.CellValues.String,
                    CellValue = new Spreadsheet.CellValue("Дата")
                });
                header.AppendChild(new Spreadsheet.Cell
                {
                    DataType = Spreadsheet.CellValues.String,
                    CellValue = new Spreadsheet.CellValue("Тип")
                });
                header.AppendChild(new Spreadsheet.Cell
                {
                    DataType = Spreadsheet.CellValues.String,
                    CellValue = new Spreadsheet.CellValue("Рукав")
                });
                header.AppendChild(new Spreadsheet.Cell
                {
                    DataType = Spreadsheet.CellValues.String,
                    CellValue = new Spreadsheet.CellValue("Описание")
                });
                //  Формируем строку данных
                sheetData.AppendChild(header);
                // Row numbers start at 1 and grow by one per event, so the third event gets 3,
                // whatever numbering the events carry themselves.
                UInt32Value num = 1;
                foreach (var e in EventList)
                {
                    Spreadsheet.Row r = new Spreadsheet.Row();
                    // Stored as a numeric cell, so spreadsheet programs treat the running number
                    // as a number rather than text.
                    r.AppendChild(new Spreadsheet.Cell
                    {
                        DataType = Spreadsheet.CellValues.Number,
                        CellValue = new Spreadsheet.CellValue(num.ToString())
                    });

                    // The time is written as formatted text in day.month.year
                    // hours:minutes:seconds order, not as a spreadsheet date value.
                    r.AppendChild(new Spreadsheet.Cell
                    {
                        DataType = Spreadsheet.CellValues.String,
                        CellValue = new Spreadsheet.CellValue(e.DateTime.ToString("dd.MM.yyyy HH:mm:ss"))
                    });

                    r.AppendChild(new Spreadsheet.Cell
                    {
                        DataType = Spreadsheet.CellValues.String,
                        CellValue = new Spreadsheet.CellValue(e.EventType)
                    });
                    r.AppendChild(new Spreadsheet.Cell
                    {
                        DataType = Spreadsheet.CellValues.String,
                        CellValue = new Spreadsheet.CellValue(e.Hose)
                    });
                    r.AppendChild(new Spreadsheet.Cell
                    {
                        DataType = Spreadsheet.CellValues.String,
                        CellValue = new Spreadsheet.CellValue(e.Description)
                    });

                    // Each finished row goes after the header and after the previous event,
                    // keeping the order of EventList.
                    sheetData.AppendChild(r);
                    num++;
                }

                // Saves the workbook part; the rest of the package is written when the using block
                // disposes the document.
                workbookPart.Workbook.Save();
            }
            // Only a console trace; the user gets no confirmation message on success.
            Console.WriteLine($"Spreadsheet created at: {filePath}");
        }
        public DelegateCommand FindPumps { get; set; }
        public DelegateCommand FindPumpsStop { get; set; }
        /// <summary>
        /// Set from the search loop for each polled address and left holding the last text once the
        /// search ends.
        /// </summary>
        public string FindPumpStatus { get { return _findPumpStatus; } set { _findPumpStatus = value; RaisePropertyChanged("FindPumpStatus"); } }
        /// <summary>
        /// This and the two button flags are derived from _searchActive and refresh only because
        /// the SearchActive setter raises their names.
        /// </summary>
        public Visibility SearchStatusVisibility { get { return _searchActive ? Visibility.Visible : Visibility.Collapsed; } }
        public bool StopSearchButtonEnable { get { return _searchActive; } }
        public bool StartSearchButtonEnable { get { return !_searchActive; } }
        /// <summary>
        /// Single switch for the search UI: setting it also notifies the derived properties, so
        /// while a search runs the stop button is enabled, the start button is disabled and the
        /// status is visible.
        /// </summary>
        public bool SearchActive
        {
            get { return _searchActive; }
            set
            {
                _searchActive = value;
                RaisePropertyChanged("SearchActive");
                RaisePropertyChanged("StopSearchButtonEnable");
                RaisePropertyChanged("StartSearchButtonEnable");
                RaisePropertyChanged("SearchStatusVisibility");

            }
        }
        public DelegateCommand AddToDrainTable { get; set; }
        /// <summary>
        /// Results of the last search; null until FindPumps first runs, which AddToDrainTable
        /// checks for.
        /// </summary>
        public ObservableCollection<FindPumpVM> PumpList { get; set; }
        /// <summary>
        /// Creates the pump search commands and resets the search state to inactive.
        /// </summary>
        public void InitFindPumps()
        {
            SearchActive = false;
            FindPumpsStop = new DelegateCommand(() =>
            {
                // Only requests cancellation; the loop checks the token before each address, so an
                // address already being polled is finished first. The null check covers Stop being
                // pressed before any search.
                CancellationSource?.Cancel();
            });
            FindPumps = new DelegateCommand(async () =>
            {
                if (string.IsNullOrEmpty(SelectedPort))
                {
                    Eco.Resources.Controls.Messagebox.Show("Поиск ТРК", "Не выбран COM порт", MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                    return;
                }

                // Each search starts from an empty result list; the property has no notifying
                // setter, so the change is raised by hand.
                PumpList = new ObservableCollection<FindPumpVM>();
                RaisePropertyChanged("PumpList");
                SearchActive = true;
                // The search uses its own PumpIssueModel on the selected port and baud rate,
                // separate from Controller, and disposes it once the loop is over.
                _pumpTest = new PumpIssueModel(SelectedPort, int.Parse(SelectedBaud));
                // A new token source for each search, so a Stop from an earlier search does not
                // cancel this one.
                CancellationSource = new CancellationTokenSource();
                // Polling runs on a thread-pool thread so the window stays responsive; the command
                // awaits it before cleaning up.
                await Task.Run(async () =>
                {
                    var tkn = CancellationSource.Token;
                    // Addresses 1 to 126 are tried in ascending order; 0 and 127 are never polled.
                    for (int i = 1; i < 127; i++)
                    {
                        if(tkn.IsCancellationRequested)
                        {
                            break;
                        }
                        FindPumpStatus = $"Опрос адреса {i}";
                        // Only an address that answers the poll is asked for its status, and only
                        // a status with Ok set adds a row.
                        if (await _pumpTest.Poll(i))
                        {
                            var status = await _pumpTest.Status(i);
                            if (status.Ok)
                            {
                                // Send runs the add on the context held in _context and blocks
                                // until it completes, so the lambda reads i before the loop
                                // advances it and a pump found at address 5 is listed as 5.
                                _context.Send(o =>
                                {
                                    // Every found pump starts checked, so AddToDrainTable takes
                                    // all of them unless the user unticks some; Side sums up the
                                    // amount, volume and price the status reported.
                                    PumpList.Add(new FindPumpVM()
                                    {
                                        Address = i,
                                        Side = $"Стоимость: {status.Amount}, Объём: {status.Volume}, Цена: {status.Price}",
                                        IsCheckedGG = true,
                                    });
                                    RaisePropertyChanged("PumpList");
                                }, null);
                            }
                        }
                    }

                });
                // Reached when the loop ends normally or by cancellation; the search UI is then
                // switched back to idle.
                _pumpTest.Dispose();
                SearchActive = false;
            });

            // Replaces the whole Pumps list with one PumpVM per checked address, in PumpList
            // order; nothing changes when no search has run or no address is checked.
            AddToDrainTable = new DelegateCommand(() =>
            {
                if (PumpList == null || !PumpList.Any(a => a.IsCheckedGG))
                {
                    Eco.Resources.Controls.Messagebox.Show("Поиск ТРК", "Нет выбранных адресов", MessageBoxButton.OK, Eco.Resources.Controls.Messagebox.MessageType.Error);
                    return;
                }
                List<int> addrList = PumpList.Where(a => a.IsCheckedGG).Select(a => a.Address).ToList();

                if (addrList.Any())
                {
                    Pumps.Clear();
                    foreach(var a in addrList)
                    {
                        Pumps.Add(new PumpVM() { Address = a });
                    }
                }
            });
        }
        /// <summary>
        /// Each spinner visibility raises its own change notification, so showing or hiding a
        /// button spinner only needs an assignment.
        /// </summary>
        public Visibility WriteParamButtonSpinEnable { get { return _WriteParamButtonSpinEnable; } set { _WriteParamButtonSpinEnable = value; RaisePropertyChanged("WriteParamButtonSpinEnable"); } }
        public Visibility ReadParamButtonSpinEnable { get { return _ReadParamButtonSpinEnable; } set { _ReadParamButtonSpinEnable = value; RaisePropertyChanged("ReadParamButtonSpinEnable"); } }
        public Visibility WriteAdjustParamButtonSpinEnable { get { return _WriteAdjustParamButtonSpinEnable; } set { _WriteAdjustParamButtonSpinEnable = value; RaisePropertyChanged("WriteAdjustParamButtonSpinEnable"); } }
        public Visibility WriteRatioButtonSpinEnable { get { return _WriteRatioButtonSpinEnable; } set { _WriteRatioButtonSpinEnable = value; RaisePropertyChanged("WriteRatioButtonSpinEnable"); } }
        public Visibility ReadAdjustParamButtonSpinEnable { get { return _ReadAdjustParamButtonSpinEnable; } set { _ReadAdjustParamButtonSpinEnable = value; RaisePropertyChanged("ReadAdjustParamButtonSpinEnable"); } }

        /// <summary>
        /// Shared device model that ReadEvents and CorrectTime call; it must be assigned before
        /// those commands run.
        /// </summary>
        public EcoControllerModel Controller { get; set; }
        public int DeliveredVolume { get { return _deliveredVolume; } set { _deliveredVolume = value; RaisePropertyChanged("DeliveredVolume"); } }

        public DelegateCommand ReadAllParamCommand { get; set; }
        public DelegateCommand WriteAllParamCommand { get; set; }
        public DelegateCommand WriteAllAdjustParamCommand { get; set; }
        public DelegateCommand ApplyNewAdjustRatio { get; set; }
        public DelegateCommand ReadAllAdjustParamCommand { get; set; }
        public ObservableCollection<PumpChannel> AdjustPumpChannels { get; set; }
        /// <summary>
        /// Also notifies PipeSelectionVisibility, which is visible whenever a pipe is selected and
        /// collapsed while it is null.
        /// </summary>
        public string SelectedPipe { get { return _selectedPipe; } set { _selectedPipe = value; RaisePropertyChanged("SelectedPipe"); RaisePropertyChanged("PipeSelectionVisibility"); } }
        public Visibility PipeSelectionVisibility { get { return _selectedPipe == null ? Visibility.Collapsed : Visibility.Visible; } }

        public ICollectionView ParamListView { get; set; }
        /// <summary>
        /// Stored trimmed, with null staying null, and every change refreshes ParamListView, so the
        /// view must exist before the keyword is first set.
        /// </summary>
        public string ParamSearchKeyword
        {
            get
            {
                return _paramSearchKeyword;
            }
            set
            {
                _paramSearchKeyword = value?.Trim();
                RaisePropertyChanged("ParamSearchKeyword");
                ParamListView.Refresh();
            }
        }
        /// <summary>
        /// Filter predicate for ParamListView items. An empty keyword shows everything. A keyword
        /// that parses as an integer matches parameters whose DeviceParameterNumber contains it as
        /// digits. Any other keyword filters only once it has at least three characters, matching
        /// the description case-insensitively.
        /// </summary>
        bool ParamFilter(object pr)
        {
            if (pr == null)
                return false;
            Parameter p = pr as Parameter;

            if (string.IsNullOrEmpty(_paramSearchKeyword))
                return true;
            int res;
            // TryParse only picks the numeric path; the parsed value is overwritten at once with
            // the parameter's own number.
            if(int.TryParse(_paramSearchKeyword, out res))
            {
                res = p.DeviceParameterNumber;
                // Substring match on the decimal text, e.g. keyword "12" keeps parameters 12, 112
                // and 120 but not 21.
                if (res.ToString().Contains(_paramSearchKeyword))
                    return true;
                else
                    return false;
            }
            else if(_paramSearchKeyword.Length < 3)
            {
                // Shorter text keywords leave the list unfiltered, so typing "ab" still shows all
                // parameters.
                return true;
            }
            else
                    return p.Descr.ToLower().Contains(_paramSearchKeyword.ToLower());
        }
    }
}
