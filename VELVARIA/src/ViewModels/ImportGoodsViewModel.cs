/*
 * Imports a goods catalogue for the current firm from a single-sheet CSV file, using a column
 * mapping that is kept as JSON in the IMPORT_MAPPER parameter. The user picks a file, and its
 * first non-null row supplies the column headers for the mapping. Pressing OK checks the mapping
 * and the file, may confirm deletion of existing goods, then starts RunProcess and shows a modal
 * progress dialog. On a worker thread each data row is validated and turned into goods, rate links
 * and a price, all held in buffers, while rejected rows are only counted and logged. The buffers
 * are written in bulk only after the last row, so a cancelled run writes none of them; counts
 * reach the dialog through posts to the UI helper.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Core.Utils.Extentsions;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.Import;
using VELVARIA.MainHelpers;
using VELVARIA.Properties;
using VELVARIA.UC.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DialogResult = System.Windows.Forms.DialogResult;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace VELVARIA.ViewModels
{
    public class ImportGoodsViewModel : DialogViewModelBase
    {
        public ICommand LoadStructureCommand => this.loadStructure;
        private readonly RelayCommand loadStructure;
        public ICommand OpenNewFile => this.openNewFile;
        private readonly RelayCommand openNewFile;

        private IUnitTypeEngine utEngine;
        private IGenericEngine<Goods> gooEngine;
        private PriceEngine priceEngine;
        private IRateEngine rateEngine;
        private IGoodsGroupEngine goodsGroupEngine;
        private IGoodsEngine goodsEngine;
        private IUktzedEngine uktzedEngine;
        private IDKPPTypeEngine dKPPTypeEngine;
        private IGenericEngine<GoodsRate>  grEngine;
        /// <summary>
        /// Matches a whole string that has no whitespace character at all; AddGoods uses it to
        /// reject barcodes that contain spaces.
        /// </summary>
        private Regex spcelessRegex;

        private UCProgressImportExport progressModel;
        /// <summary>
        /// Set by RunProcess and returned, negated, by Press_Import_Click.
        /// </summary>
        private bool hasError;

        public CellsMapper Mapper { get; }
        /// <summary>
        /// Read from the current register on each access; every imported row is created for, and
        /// checked for duplicates against, this firm.
        /// </summary>
        private long FirmID => LANLARELApi.CurrentRegister.FirmId;

        private string _fileName = string.Empty;
        /// <summary>
        /// Prompt text shown until ChoseTheFile replaces it with the chosen file's name without its
        /// folder.
        /// </summary>
        private string shortFileName = "Оберіть файл для імпорту";

        public string ShortFileName
        {        
              get { return shortFileName; }
              set { SetField(ref shortFileName, value, "ShortFileName"); }
        }

        /// <summary>
        /// When true, Press_Import_Click asks for confirmation first and ReadWorkBook deletes all
        /// goods of the firm before processing rows.
        /// </summary>
        private bool _IsDelAlBefImportType;
        public bool IsDelAllBefImportType
        {
            get => this._IsDelAlBefImportType;
            set
            {
                this.SetField(ref this._IsDelAlBefImportType, value, "IsDelAllBefImportType");
            }
        }

        /// <summary>
        /// Loaded at the start of each ReadWorkBook run from the rate engine; HandleRate picks VAT
        /// rates from pdv_list and excise rates from acciz_list.
        /// </summary>
        private List<Rate> pdv_list;
        private List<Rate> acciz_list;
        private List<Rate> pensionFund_list;
        /// <summary>
        /// Filled by AddGoods row by row and written by FlushBuffers; ReadWorkBook creates new
        /// lists for each run.
        /// </summary>
        private List<Goods> buffer_goods;
        private List<GoodsRate> buffer_rate;
        private List<Price> buffer_price;
        /// <summary>
        /// Counts rows rejected by AddGoods or failing with an exception, plus every buffered goods
        /// record when the final bulk insert fails.
        /// </summary>
        private int errorNumber;

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                OnPropertyChanged("FileName");
            }
        }

        /// <summary>
        /// Unit map from the unit engine, refreshed on each run; AddGoods looks keys up in lower
        /// case without a trailing dot.
        /// </summary>
        private Dictionary<string, UnitType[]> units = new Dictionary<string, UnitType[]>();
        /// <summary>
        /// Cache of groups by name; it lives as long as the view model, and ReadWorkBook resets the
        /// fallback "Інше" entry on each run.
        /// </summary>
        private Dictionary<string, GoodsGroup> groupDictionary = new Dictionary<string, GoodsGroup>();

        public ImportGoodsViewModel()
        {
            // This empty mapper stays in place if the stored JSON below fails to deserialize.
            Mapper = new CellsMapper();

            // The base dialog calls this when OK is pressed, and its bool result is what
            // Press_Import_Click returns.
            okAction = Press_Import_Click;
            spcelessRegex = new Regex(@"^\S*$");
            _ = string.Empty;
            FileName = "";

            // On first use no mapping is stored, so the built-in default is saved and used. Its
            // MapperId values are the ids that AddGoods later passes to UnmapValue, for example 1
            // for VendorCode and 8 for Price.
            if (!MainData.GetCrtParam(0L, "IMPORT_MAPPER", out string mapper))
            {
                mapper = "{ \"Headers\":{ \"0\":\"VendorCode\",\"1\":\"Barcode\",\"2\":\"UKTZEDCd\",\"3\":\"DKPPCd\",\"4\":\"GoodsName\",\"5\":\"UnitCd\",\"6\":\"UnitName\",\"7\":\"Price\",\"8\":\"VATLetter\",\"9\":\"VATAmount\",\"10\":\"ExciseLetter\",\"11\":\"ExciseAmount\",\"12\":\"TypeCd\",\"13\":\"GroupName\"},\"Records\":[{\"LeftSide\":\"VendorCode\",\"RightSide\":\"Артикул *\",\"ColumnId\":0,\"MapperId\":1},{\"LeftSide\":\"Barcode\",\"RightSide\":\"Штрих-код\",\"ColumnId\":1,\"MapperId\":7},{\"LeftSide\":\"UKTZEDCd\",\"RightSide\":\"УКТЗЕД\",\"ColumnId\":2,\"MapperId\":6},{\"LeftSide\":\"DKPPCd\",\"RightSide\":\"ДКПП\",\"ColumnId\":3,\"MapperId\":13},{\"LeftSide\":\"GoodsName\",\"RightSide\":\"Найменування *\",\"ColumnId\":4,\"MapperId\":2},{\"LeftSide\":\"UnitCd\",\"RightSide\":\"Одиниця виміру *\",\"ColumnId\":5,\"MapperId\":5},{\"LeftSide\":\"UnitName\",\"RightSide\":\"...\",\"ColumnId\":6,\"MapperId\":0},{\"LeftSide\":\"Price\",\"RightSide\":\"Ціна продажу *\",\"ColumnId\":7,\"MapperId\":8},{\"LeftSide\":\"VATLetter\",\"RightSide\":\"Літера ПДВ\",\"ColumnId\":8,\"MapperId\":15},{\"LeftSide\":\"VATAmount\",\"RightSide\":\"Ставка ПДВ\",\"ColumnId\":9,\"MapperId\":11},{\"LeftSide\":\"ExciseLetter\",\"RightSide\":\"Літера для акциз.податку\",\"ColumnId\":10,\"MapperId\":14},{\"LeftSide\":\"ExciseAmount\",\"RightSide\":\"Ставка акцизн.податку\",\"ColumnId\":11,\"MapperId\":12},{\"LeftSide\":\"TypeCd\",\"RightSide\":\"Тип\",\"ColumnId\":12,\"MapperId\":4},{\"LeftSide\":\"GroupName\",\"RightSide\":\"Група\",\"ColumnId\":13,\"MapperId\":3}]}";
                MainData.SetCrtParam(0L, "IMPORT_MAPPER", mapper);
            }
            try
            {
                Mapper = JsonConvert.DeserializeObject<CellsMapper>(mapper);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

            // Always executable; it opens the file dialog and, on a chosen file, reloads the
            // headers.
            openNewFile = new RelayCommand(
                p => { return true; },
                p =>
                {
                    EditFileName();
                }
            );

            // Engines are resolved once here, and the import run uses them from the worker thread.
            gooEngine = ServiceLocator.Get<IGenericEngine<Goods>>();
            goodsGroupEngine = ServiceLocator.Get<IGoodsGroupEngine>();
            goodsEngine = ServiceLocator.Get<IGoodsEngine>();

            utEngine = ServiceLocator.Get<IUnitTypeEngine>();
            priceEngine = ServiceLocator.Get<PriceEngine>();
            uktzedEngine = ServiceLocator.Get<IUktzedEngine>();
            grEngine = ServiceLocator.Get<IGenericEngine<GoodsRate>>();
            rateEngine = ServiceLocator.Get<IRateEngine>();
            dKPPTypeEngine = ServiceLocator.Get<IDKPPTypeEngine>();

            SaveAsImportTemlateCommand = new RelayCommand(SaveAsImportTemlate);
            ChoseTheFileCommand = new RelayCommand(ChoseTheFile);
        }

        public ICommand ChoseTheFileCommand { get; }
        /// <summary>
        /// Picks a CSV with the WPF dialog and only stores the path. Unlike EditFileName, it does
        /// not clear the mapping, save the path, or read headers.
        /// </summary>
        private void ChoseTheFile()
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "CSV file (*.csv)|*.csv";
            openFileDialog.Multiselect = false;
            // ShowDialog returns a nullable bool, and Value is false when the user cancels.
            if (openFileDialog.ShowDialog().Value)
            {
                FileName = openFileDialog.FileName;
                ShortFileName = Path.GetFileName(FileName);
            }

        }

        public ICommand SaveAsImportTemlateCommand { get; }
        /// <summary>
        /// Writes the template embedded in the resources to the chosen path byte for byte.
        /// </summary>
        private void SaveAsImportTemlate()
        {
            var saveFileDialog = new SaveFileDialog();
            var defaultFileName = "Шаблон для імпорту.xlsx";
            saveFileDialog.Filter = @"EXCEL file (*.xlsx)|*.xlsx";
            saveFileDialog.FileName = defaultFileName;
            if (saveFileDialog.ShowDialog() == true)
            {
                File.WriteAllBytes(saveFileDialog.FileName, Resources.ImportTemplateFile);
            }
            
        }

        /// <summary>
        /// Reads the chosen file's header row into Mapper.Headers. Errors are shown in a message
        /// box on the main process rather than rethrown, so callers carry on either way.
        /// </summary>
        private void LoadStructure()
        {
            try
            {
                IWorkbook wb = ReadDataFile(FileName);
                Mapper.Headers = ReadHeaders(wb);
            }
            catch (BaseMessageException exs)
            {
                MainData.RunSafeMetodInMainProc(() => LANLARELMessageBox.ShowOK(exs.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, System.Windows.MessageBoxImage.Hand), false);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());
                MainData.RunSafeMetodInMainProc(() => LANLARELMessageBox.ShowOK("Сталося помилка: " + ex.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, System.Windows.MessageBoxImage.Hand), false);
            }
        }

        /// <summary>
        /// Starts the dialog in the current file's folder when that file still exists, otherwise in
        /// the configured data path. Choosing a file clears the mapping, stores the path under
        /// IMPORT_FILE_PATH and loads the new headers.
        /// </summary>
        internal void EditFileName()
        {
            // A stale path is dropped here, so the dialog does not preselect a name that no longer
            // exists.
            if (!File.Exists(FileName))
                FileName = "";

            string folder;
            if (File.Exists(FileName))
            {
                folder = Path.GetDirectoryName(FileName);
            }
            else
            {
                folder = Cfg.App.DataPath;
            }

            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                string filter = "CSV files|*.CSV";

                openFileDialog.InitialDirectory = folder;
                openFileDialog.FileName = Path.GetFileName(FileName);
                openFileDialog.Filter = filter;
                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    Mapper.Clear();
                    FileName = openFileDialog.FileName;
                    MainData.SetCrtParam(0L, "IMPORT_FILE_PATH", FileName);
                    LoadStructure();
                }
            }
        }

        /// <summary>
        /// Checks run in order: the mapping has its required fields, a file is chosen, it exists
        /// and is at most 5 MB. Only then is the mapping saved and deletion confirmed. Any failed
        /// check returns false without starting the import.
        /// </summary>
        private bool Press_Import_Click()
        {
            if (!Mapper.IsValid())
            {
                LANLARELMessageBox.ShowOK("Увага! Неможливо здійснити імпорт, оскільки\r\nне налаштовано усі відповідності для обов'язкових полів:\r\nАртикул, Найменування, Одиниця виміру, Ціна продажу", App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Hand);
                return false;
            }

            if (string.IsNullOrEmpty(FileName))
            {
                LANLARELMessageBox.ShowOK("Не обрано файл імпорту!");
                return false;
            }

            if (!File.Exists(FileName))
            {
                LANLARELMessageBox.ShowOK("Файл не знайдено: " + FileName);
                return false;
            }

            FileInfo fileInfo = new FileInfo(FileName);
            // 1024 × 1024 × 5 = 5,242,880 bytes; a file of exactly this size is still accepted.
            long kbSize = 1024L * 1024L * 5L;

            if (fileInfo.Length > kbSize)
            {
                LANLARELMessageBox.ShowOK("Перевищено допустимий ліміт розміру файлу в 5Мб");
                return false;
            }

            // The mapping is saved before the deletion question, so it is kept even if the user
            // answers No.
            string mapperForSave = JsonConvert.SerializeObject(Mapper);
            MainData.SetCrtParam(0L, "IMPORT_MAPPER", mapperForSave);
            
            if (IsDelAllBefImportType)
            {
                if (LANLARELMessageBox.ShowYesNo("Існуючий довідник товарів буде видалений.\nПродовжити?") != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            progressModel = new UCProgressImportExport(this, "Зачекайте, триває процес імпорту номенклатури");
            // RunProcess is async void and returns at its first await, so the modal progress
            // dialog is shown while the rows are processed in the background.
            RunProcess();

            ServiceLocator.Get<IWindowDialogService>().ShowDialog("", progressModel);

            // The success count is the rows reported minus the errors; for example, Size 10 and
            // Errors 3 gives "7 of 10".
            if (!progressModel.BreakTheProcess)
            {
                int start_count = progressModel.Size - progressModel.Errors;
                LANLARELMessageBox.Show($"Успішно імпортовано {start_count} з {progressModel.Size} номенклатурних позицій");
            }
            return !hasError;
        }

        /// <summary>
        /// Reads and processes the file on a thread-pool task and then tells the progress model how
        /// it ended. A BaseMessageException shows its own text, any other exception shows its
        /// message with a prefix and is logged, and both set hasError.
        /// </summary>
        private async void RunProcess()
        {
            hasError = false;

            Logger.LogInfo("Початок імпорту номенклатури " + FileName);

            try
            {
                await Task.Run(() =>
                {
                    IWorkbook wb = ReadDataFile(FileName);
                    ReadWorkBook(wb, FileName);
                });

                progressModel.ProcessStopedSucsesfully();
                // A run that returned early after the user confirmed cancellation counts as an
                // error.
                hasError = progressModel.BreakTheProcess;
            }
            catch (BaseMessageException exs)
            {
                hasError = true;
                LANLARELMessageBox.ShowOK(exs.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, System.Windows.MessageBoxImage.Hand);
                progressModel.StopWithError();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());
                hasError = true;
                LANLARELMessageBox.ShowOK("Сталося помилка: " + ex.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, System.Windows.MessageBoxImage.Hand);
                progressModel.StopWithError();
            }
        }

        /// <summary>
        /// Opens the file read-only and builds a workbook for a CSV file, then requires exactly one
        /// sheet with at least one physical row. Every failure surfaces as a BaseMessageException
        /// with a user-facing text.
        /// </summary>
        private IWorkbook ReadDataFile(string fileName)
        {
            IWorkbook wb = null;
            try
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    string extension = Path.GetExtension(fileName);
                    // The stream is rewound to the start before the workbook is built from it.
                    stream.Seek(0L, SeekOrigin.Begin);
                    // Only CSV is read, matching the file dialogs' filters. Other extensions end
                    // up in the unknown-extension error.
                    if (string.Compare(extension, ".csv", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        wb = new VELVARIACSVWorkbook(stream);
                    }
                    else
                    {
                        throw new BaseMessageException("Назнайоме розширення файлу '" + extension + "'");
                    }

                    // Only single-sheet workbooks are accepted, since both ReadHeaders and
                    // ReadWorkBook read sheet 0 alone.
                    if (wb.NumberOfSheets != 1)
                    {
                        throw new BaseMessageException("Файл має не один лист");
                    }

                    ISheet sheet = wb.GetSheetAt(0);
                    if (sheet.PhysicalNumberOfRows == 0)
                    {
                        throw new BaseMessageException("Файл «" + fileName + "» має порожній перший лист");
                    }

                    if (sheet.PhysicalNumberOfRows < 1)
                    {
                        throw new BaseMessageException("Файл «" + fileName + "» не має рядків на першому листі");
                    }
                    return wb;
                }
            }
            catch (BaseMessageException)
            {
                // Messages raised above pass through unchanged instead of being wrapped by the
                // general catch below.
                throw;
            }
            catch (IOException ex)
            {
                // Any IOException, including one from opening the stream, is reported as the file
                // being used by another process.
                string err = "Процес не може отримати доступ до файлу " + fileName + ", так як цей файл використовується іншим процесом";
                Logger.LogException(ex);
                throw new BaseMessageException(err);
            }
            catch (Exception ex)
            {
                string err = $"При імпорті файлу «{fileName}» сталася помилка: {ex.Message}";
                Logger.LogError(err);
                throw new BaseMessageException(err);
            }
        }

        /// <summary>
        /// Prepares the per-run state (buffers, error count, fallback group, rate lists, unit map)
        /// and counts the data rows. It may then delete existing goods, processes every non-blank
        /// row after the header, and finally flushes the buffers.
        /// </summary>
        private void ReadWorkBook(IWorkbook wb, string fileName)
        {
            buffer_goods = new List<Goods>();
            buffer_rate = new List<GoodsRate>();
            buffer_price = new List<Price>();
            ISheet sheet = wb.GetSheetAt(0);
            int rows = sheet.PhysicalNumberOfRows;
            errorNumber = 0;
            // This fixed record becomes the "Інше" group used when a row names no group.
            GoodsGroup otherGroup = goodsGroupEngine.GetRecord(new Guid("63862ca9-d6aa-4101-99f9-20047c54fb69"));
            groupDictionary["Інше"] = otherGroup;

            acciz_list = rateEngine.GetRateByType(RateType.ExciseTax, LANLARELApi.CurrentRegister.FirmId);
            pdv_list = rateEngine.GetRateByType(RateType.VAT, LANLARELApi.CurrentRegister.FirmId);

            units = utEngine.GetUnitsMap();
            // The count starts at 1 for the header row. For the sheet type checked next it is the
            // physical row count; otherwise each non-null, non-blank row after row 0 adds one. For
            // example, a header plus 3 data rows gives 4, and the progress size becomes 3.
            int logicalRowsCount = 1;
            int logicalCurrentRow = 1;
            if (sheet is VELVARIASheet)
            {
                logicalRowsCount = rows;
            }
            else
            {
                for (int i = 1; i < rows; i++)
                {
                    IRow r = sheet.GetRow(i);
                    if(r == null) continue;
                    if(r is VELVARIARow || !(r.Cells == null || r.Cells.All((ICell c) => c.CellType == CellType.Blank)))
                    {
                        logicalRowsCount++;
                    }
                }
            }
            // A count below 2 means only the header, or nothing, was found.
            if (logicalRowsCount < 2)
            {
                throw new BaseMessageException("Відсутні дані для імпорту");
            }
            // Existing goods are deleted only once the file is read and has data rows, and before
            // the rows, whose vendor codes must not be in the catalogue, are checked.
            if (IsDelAllBefImportType)
            {
                goodsEngine.DeleteAllGoodsByFirm(LANLARELApi.CurrentRegister.FirmId);
            }
            // Posted to the UI thread because progressModel is bound to the dialog while this code
            // runs on a worker thread.
            MainHelper.Instance.Post(delegate
            {
                progressModel.Size = logicalRowsCount - 1;
            });
            // Row 0 holds the headers, and i is the physical row index quoted in every per-row
            // message.
            for (int i = 1; i < rows; i++)
            {
                IRow row = sheet.GetRow(i);
                if(row == null) continue;

                if(row is VELVARIARow || !(row.Cells == null || row.Cells.All((ICell c) => c.CellType == CellType.Blank)))
                {
                    if (progressModel != null)
                    {
                        // When the user asks to stop, a confirmation runs on the UI thread. OK
                        // ends the run; Cancel clears the flag and re-enables the stop button so
                        // the loop continues.
                        if (progressModel.BreakTheProcess)
                        {
                            bool ret = false;
                            MainHelper.Instance.Send(delegate
                            {
                                if (LANLARELMessageBox.ShowOKCancel("Увага\nПри відміні операції жодна\nз номенклатурних позицій не буде\nімпортована до системи", "", "Відмінити імпорт", "Продовжити імпорт") == MessageBoxResult.OK)
                                {
                                    ret = true;
                                }
                                else
                                {
                                    progressModel.BreakTheProcess = false;
                                    progressModel.Button_NO.IsEnabled = true;
                                }
                            });
                            if (ret)
                            {
                                // Returning here skips FlushBuffers, so no buffered goods, rates
                                // or prices are written. Groups already inserted by GetGroupID and
                                // a deletion already done stay in place.
                                return;
                            }
                        }
                        MainHelper.Instance.Post(delegate
                        {
                            progressModel.ItemsCount = logicalCurrentRow++;
                        });
                    }
                    // A returned message or a thrown exception marks only this row as failed; the
                    // loop always moves on to the next row.
                    try
                    {
                        string res = AddGoods(row, i);
                        if (res != null)
                        {
                            errorNumber++;
                            Logger.LogInfo(res);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorNumber++;
                        Logger.LogInfo("Рядок " + i + " помилка: " + ex.Message);
                    }
                    MainHelper.Instance.Post(delegate
                    {
                        progressModel.Errors = errorNumber;
                    });
                }
            }
            FlushBuffers();
        }

        /// <summary>
        /// Inserts goods first, then their rate links and prices, since those refer to goods IDs.
        /// If any insert throws, the error count grows by the number of goods that were buffered
        /// and the exception is only logged.
        /// </summary>
        private void FlushBuffers()
        {
            int back_counter = 0;
            try
            {
                if (buffer_goods != null && buffer_goods.Count > 0)
                {
                    back_counter = buffer_goods.Count;
                    goodsEngine.InsertAllRecords(buffer_goods);
                    buffer_goods.Clear();
                }

                if (buffer_rate != null && buffer_rate.Count > 0)
                {
                    grEngine.InsertAllRecords(buffer_rate);
                    buffer_rate.Clear();
                }
                if (buffer_price != null && buffer_price.Count > 0)
                {
                    priceEngine.InsertAllRecords(buffer_price);
                    buffer_price.Clear();
                }
            }
            catch (Exception ex)
            {
                errorNumber += back_counter;
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Accepts a number in the range 0 to below 10,000,000 with at most two decimals after
        /// Normalize. Dots become commas before parsing with the current culture, so with a comma
        /// decimal separator "12.50" parses as 12.5, while "1.234" gives three decimals and is
        /// rejected.
        /// </summary>
        private bool SmartTryParse(string text, out decimal result)
        {
            result = 0m;
            if (text == null)
            {
                return false;
            }
            text = text.Trim().Replace(".", ",");
            if (decimal.TryParse(text, out result) && result >= 0m && result < 10000000m)
            {
                result = result.Normalize();
                if (result.NumberOfDecimals() > 2)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the system (firm 0) zero-amount VAT rate with letter "В". First throws when none
        /// exists, and the per-row catch in ReadWorkBook then counts the row as an error.
        /// </summary>
        private Rate GetZeroSystemVATRate(string rateText)
        {
            return pdv_list.Where(r => r.FirmID == 0 && r.Amount == 0).Where(r => r.Letter == "В").First();
        }

        /// <summary>
        /// Validates one mapped row and, when it passes, buffers a new Goods with its rate links
        /// and a price. Returns null on success or a message naming the row, which ReadWorkBook
        /// counts as an error. Nothing is buffered for a row that returns a message.
        /// </summary>
        private string AddGoods(IRow row1, int lineId)
        {
            // Excise amount that, combined with type 2, rejects the row further down.
            int specialId = 5;
            string goodsName = Mapper.UnmapValue(2, row1);
            string priceStr = Mapper.UnmapValue(8, row1);
            string artikul = Mapper.UnmapValue(1, row1);
            string barcode = Mapper.UnmapValue(7, row1);
            string typeText = Mapper.UnmapValue(4, row1);
            string groupName = Mapper.UnmapValue(3, row1);
            string uktzed = Mapper.UnmapValue(6, row1);
            string unitNationalCode = Mapper.UnmapValue(5, row1);

            string vatRateText = Mapper.UnmapValue(11, row1);
            string exciseRateText = Mapper.UnmapValue(12, row1);
            string dkpp = Mapper.UnmapValue(13, row1);
            string acciz_letter = Mapper.UnmapValue(14, row1);
            string vat_letter = Mapper.UnmapValue(15, row1);
            string exciseRate2 = Mapper.UnmapValue(16, row1);
            Mapper.UnmapValue(17, row1);

            // A non-empty barcode must have at most 13 characters, all of them digits.
            if (!string.IsNullOrWhiteSpace(barcode))
            {
                if (barcode.Length > 13)
                {
                    return string.Format("Штрих-код не може бути більше 13 символів, у рядку {0}", lineId);
                }

                var chars = barcode.ToCharArray();
                foreach (char ch in chars)
                {
                    if (!char.IsDigit(ch))
                    {
                        return string.Format("Штрих-код не може містити інші символи, дозволено тільки числові символи, у рядку {0}", lineId);
                    }
                }
            }              

            // Text that does not parse, or any value other than 1, 2 or 3, falls back to type 1.
            // The messages below call type 1 "Товар" and type 2 "Послуга".
            int type;
            if (!int.TryParse(typeText, out type))
            {
                type = 1;
            }
            else
            {
                if (type != 1 && type != 2 && type != 3)
                {
                    type = 1;
                }
            }

            if (string.IsNullOrWhiteSpace(goodsName))
            {
                return string.Format("Імя товара не може бути пустим, у рядку {0}", lineId);
            }

            if (goodsName.Length > 128)
            {
                return string.Format("Імя товара не може бути довше 128 символи, у рядку {0}", lineId);
            }

            // An empty price becomes 0, which passes parsing but creates no price record further
            // down.
            if (string.IsNullOrWhiteSpace(priceStr))
            {
                priceStr = "0";
            }

            if(!SmartTryParse(priceStr, out decimal price))
            {
                return string.Format("Неправильне значення ціни = '{0}', у рядку {1}", priceStr, lineId);
            }
            decimal sum_in = 0m;
            decimal tradeMargin = 0m;
            decimal vatRateAmount = 0m;
            decimal exciseRateAmount = 0m;
            decimal pensionRateAmount = 0m;

            // Each rate column is parsed only when filled; an empty one keeps amount 0, and
            // HandleRate is then not called for it.
            if(!string.IsNullOrWhiteSpace(vatRateText) && !SmartTryParse(vatRateText, out vatRateAmount))
            {
                return string.Format("Неправильне значення ставки ПДВ= '{0}', у рядку {1}", vatRateText, lineId);
            }

            if(!string.IsNullOrWhiteSpace(exciseRateText) && !SmartTryParse(exciseRateText, out exciseRateAmount))
            {
                return string.Format("Неправильне значення ставки Акцизу= '{0}', у рядку {1}", exciseRateText, lineId);

            }

            if (!string.IsNullOrWhiteSpace(exciseRate2) && !SmartTryParse(exciseRate2, out pensionRateAmount))
            {
                return string.Format("Неправильне значення ставки Акцизу= '{0}', у рядку {1}", exciseRate2, lineId);
            }

            if (string.IsNullOrWhiteSpace(artikul))
            {
                return string.Format("Артикул не може бути пустим, у рядку {0}", lineId);
            }

            // Spaces, tabs, line breaks and non-breaking spaces are removed before the length and
            // duplicate checks, so " AB 12 " becomes "AB12".
            artikul = artikul.Replace(" ", "").Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace("\u00A0", "");

            if (artikul.Length > 64)
            {
                return string.Format("Артикул не може бути більше 64 символів, у рядку {0}", lineId);
            }

            // A row may carry a UKTZED code or a DKPP code, but not both.
            if (!string.IsNullOrWhiteSpace(dkpp) && !string.IsNullOrWhiteSpace(uktzed))
            {
                return string.Format("Обидва ДКПП та УКТЗЕД проставлені у рядку {0}", lineId);
            }

            string val;

            if (string.IsNullOrWhiteSpace(barcode))
            {
                barcode = null;
            }
            else
            {
                if (!ValidateStringLength(barcode, 64, "Штрих-код", lineId, out val))
                {
                    return val;
                }
                if (!spcelessRegex.IsMatch(barcode))
                {
                    return FormatLine(lineId, "Штрих-код має невірний формат");
                }
            }

            // A vendor code that already exists for the firm rejects the row, so imports only ever
            // add new goods.
            Goods g = goodsEngine.GetGoodsByVendorCode(artikul, FirmID);

            if (g != null)
            {
                return string.Format("Товар у рядку ({0}) та назвою ({1}) з однаковим артикулом ({2}), вже існує задля товару ({3})", lineId, goodsName, artikul, g.Name);
            }

            // Earlier rows of the same file are checked too, with an exact, case-sensitive
            // comparison.
            Goods resg = buffer_goods.Where(p => p.VendorCode.Equals(artikul)).FirstOrDefault();

            if (resg != null)
            {
                return string.Format("Товар у рядку ({0}) та назвою ({1}) вже присутній в файлі, бо вже існує артикул ({2}) товару ({3})", lineId, goodsName, artikul, resg.Name);
            }

            // The code is lower-cased and one trailing dot is removed, so "PCS." looks up "pcs".
            // Among the units under that key, one whose ShortName equals the key is preferred,
            // otherwise the first is taken. An unknown or empty code rejects the row.
            long unitType = -1;

            if (!string.IsNullOrWhiteSpace(unitNationalCode))
            {
                string ust = unitNationalCode.ToLower();

                if (ust.EndsWith("."))
                    ust = ust.Substring(0, unitNationalCode.Length - 1);

                if (units.ContainsKey(ust))
                {
                    foreach (var ut in units[ust])
                    {
                        if (ut.ShortName == ust)
                        {
                            unitType = ut.ID;
                            break;
                        }
                    }
                    if (unitType == -1)
                    {
                        unitType = units[ust].First().ID;
                    }
                }
                else if (unitType == -1)
                {
                    return string.Format("Одиниці виміру '{0}' не знайдено в довіднику, у рядку {1}, та за назвою {2}", unitNationalCode, lineId, goodsName);
                }
            }
            else
            {
                return string.Format("Одиниці виміру порожні у рядку {0}, та за назвою {1}", lineId, goodsName);
            }
            // Spaces are removed from the code before the lookup. If the lookup finds nothing, the
            // goods are saved without that code.
            UKTZED uktzed2 = null;
            DKPPType dkppType = null;
            if (!string.IsNullOrWhiteSpace(uktzed))
            {
                uktzed = uktzed.Replace(" ", "");
                uktzed2 = uktzedEngine.GetRecordCode(uktzed);
            }
            else if(!string.IsNullOrWhiteSpace(dkpp))
            {
                dkpp = dkpp.Replace(" ", "");
                dkppType = dKPPTypeEngine.GetDKPPTypeByNum(dkpp);
            }

            // A missing group name falls back to the preloaded "Інше" group.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                groupName = "Інше";
            }

            GoodsGroup good_group = GetGroupID(groupName, type);
            Goods g2 = g;
            // Imported goods get a new ID, and IsImp marks them as coming from the import.
            if ( g == null)
            {
                g2 = new Goods();
                g2.ID = Guid.NewGuid();
                g2.GoodsGroupID = good_group.ID;
                g2.FirmID = FirmID;
                g2.TypeID = type;
                g2.VendorCode = artikul;
                g2.UnitTypeID = unitType;
                g2.UKTZEDID = uktzed2?.ID;
                g2.UKTZED = uktzed2;
                g2.DKPPTypeID = dkppType?.ID;
                g2.Name = goodsName;
                g2.Barcode = barcode;
                g2.IsImp = true;
            }
            if (g != null)
            {
                g2.GoodsGroupID = good_group.ID;
                g2.FirmID = FirmID;
                g2.TypeID = type;
                g2.VendorCode = artikul;
                g2.UnitTypeID = unitType;
                g2.UKTZEDID = uktzed2?.ID;
                g2.UKTZED = uktzed2;
                g2.DKPPTypeID = dkppType?.ID;
                g2.Name = goodsName;
                g2.Barcode = barcode;
                g2.IsMod = true;
            }

            g2.MakeSearchable();

            Rate vat_rate = null;
            Rate exciseRate = null;
            

            // A filled VAT column must resolve to a rate valid for the goods' UKTZED, otherwise
            // HandleRate's message rejects the row.
            if (!string.IsNullOrWhiteSpace(vatRateText) && !HandleRate(vatRateAmount, RateType.VAT, vat_letter, g2, out vat_rate, out var vatErrorMessage, vatRateText))
            {
                return vatErrorMessage;
            }
            // exciseRate is the value the 5% service check below uses.
            if (!string.IsNullOrWhiteSpace(exciseRateText) && !HandleRate(exciseRateAmount, RateType.ExciseTax, acciz_letter, g2, out exciseRate, out var accizErrorMessage))
            {
                return accizErrorMessage;
            }

            if (exciseRate != null && exciseRate.Amount == specialId && type == 2)
            {
                return FormatLine(lineId, "Для номенклатури з типом \"Послуга\" не зазначається ставка акцизного податку 5%");
            }
            // Type 2 may not carry a UKTZED code, and type 1 may not carry a DKPP code.
            if(type == 2 && uktzed2 != null)
            {
                return FormatLine(lineId, "Для номенклатури з типом \"Послуга\" заначено код УКТЗЕД");
            }
            if (type == 1 && dkppType != null)
            {
                long _ = dkppType.ID;
                return FormatLine(lineId, "Для номенклатури з типом \"Товар\" зазначено код ДКПП");
            }

            // One GoodsRate link is buffered for each rate found; an empty rate column adds none.
            Rate[] rates = { vat_rate, exciseRate };
            foreach(Rate r in rates)
            {
                if (r != null)
                {
                    GoodsRate goodsRate = new GoodsRate()
                    {
                        GoodsID = g2.ID,
                        RateID = r.ID
                    };
                    buffer_rate.Add(goodsRate);
                }

            }

            buffer_goods.Add(g2);

            // A price record is created only for a non-zero price. It starts with zero quantity,
            // business unit 0 and the current time as its start date.
            if (price != 0)
            {
                Price prc = new Price();
                prc.ID = Guid.NewGuid();
                prc.GoodsID = g2.ID;
                prc.Sum = price;

                // SumIn is derived from the trade margin only when no purchase sum is set and both
                // margin and price are non-zero.
                if (sum_in == 0m && tradeMargin != 0m && price != 0m)
                {
                    sum_in = CalcSumIn(price, tradeMargin);
                }
                prc.SumIn = sum_in;
                prc.TradeMargin = tradeMargin;
                prc.Quantity = 0m;
                prc.BusinessUnitID = 0;
                prc.BegDate = DateTime.Now;
                buffer_price.Add(prc);
            }

            return null;
        }

        /// <summary>
        /// Produces text such as "Рядок 5:..." with no space after the colon.
        /// </summary>
        private string FormatLine(int line, string text)
        {
            return $"Рядок {line}:{text}";
        }

        /// <summary>
        /// A null text counts as length 0 and passes. On failure, error holds the formatted message
        /// and false is returned.
        /// </summary>
        private bool ValidateStringLength(string text, int length, string label, int line, out string error)
        {
            error = string.Empty;
            if ((text?.Length ?? 0) > length)
            {
                error = FormatLine(line, $"{label} не може бути більше {length} символів, у рядку {line}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removes the margin contained in a price that already includes it; for example, price 120
        /// with margin 20 gives 120 − 120 / 120 × 20 = 100.
        /// </summary>
        private decimal CalcSumIn(decimal priceOut, decimal tradeMargin)
        {
            return priceOut - priceOut / (100 + tradeMargin) * tradeMargin;
        }

        /// <summary>
        /// Finds the rate of the given type and amount for a goods item and checks it against the
        /// goods' UKTZED. On failure it returns false with a message and leaves rate null, or holds
        /// the rate that failed IsValid.
        /// </summary>
        private bool HandleRate(decimal amountNum, RateType type, string letter, Goods good, out Rate rate, out string errorMessage, string amoutText = null)
        {
            errorMessage = string.Empty;

            rate = null;
            List<Rate> list;
            switch (type)
            {
                case RateType.VAT:
                    list = pdv_list;
                    break;
                case RateType.ExciseTax:
                    list = acciz_list;
                    break;
                default:
                    throw new ArgumentException("Невідомий тип ставки", "type");
            }
            // With a letter, both the firm's own rates and system rates (firm 0) that match amount
            // and letter are candidates.
            if (!string.IsNullOrWhiteSpace(letter))
            {
                long firmID = FirmID;
                var query = from r in list
                            where r.Amount == amountNum && r.Letter == letter
                            where r.FirmID == firmID || r.FirmID == 0L
                            select r;

                // For zero VAT, the candidates are narrowed to rates whose parent is the system
                // zero VAT rate.
                if (type == RateType.VAT && amountNum == 0)
                {
                    Rate systemRate = GetZeroSystemVATRate(amoutText);
                    query = query.Where(r => r.ParentID == systemRate.ID);
                }
                // Ordering by ArchiveDate ascending, then FirmID descending, prefers the firm's
                // own rate over the system one when their archive dates are equal.
                rate = query
                            .OrderBy(r => r.ArchiveDate)
                            .ThenByDescending(r => r.FirmID)
                            .FirstOrDefault();
            }
            else
            {
                // Without a letter, zero VAT takes the system zero rate directly; any other amount
                // takes the first system rate with that amount.
                if (type == RateType.VAT && amountNum == 0)
                {
                    rate = GetZeroSystemVATRate(amoutText);
                }
                else
                {
                    rate = (from r in list
                            where r.FirmID == 0L && r.Amount == amountNum
                            select r).FirstOrDefault();
                }
            }
            if (rate == null)
            {
                // The message shows the amount followed by a percent sign, for example "20%",
                // together with the type description and letter.
                string rateText = $"{amountNum}%";

                errorMessage = "Не знайдено жодної ставки " + rateText + " типу " +
                    type.GetDescription() + " з літерою " + letter;
                return false;
            }
            if (!rate.IsValid(good.UKTZED, out errorMessage))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves a group name from the cache, then by name from the database for the firm, and
        /// otherwise creates the group. A new group is inserted at once rather than buffered, so it
        /// stays even if the run is cancelled or the bulk insert fails.
        /// </summary>
        private GoodsGroup GetGroupID(string groupName, int tovar_type_id)
        {
            if (groupDictionary.ContainsKey(groupName))
            {
                return groupDictionary[groupName];
            }
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                GoodsGroup goodsGroup = goodsGroupEngine.GetRecordsByName(groupName, FirmID);
                if (goodsGroup != null)
                {
                    groupDictionary[groupName] = goodsGroup;
                    return goodsGroup;
                }
                GoodsGroup goodsGroup2 = new GoodsGroup
                {
                    ID = Guid.NewGuid(),
                    Name = groupName,
                    FirmID = FirmID
                };
                goodsGroupEngine.InsertRecord(goodsGroup2);
                groupDictionary[groupName] = goodsGroup2;
                return goodsGroup2;
            }
            return groupDictionary["Інше"];
        }

        /// <summary>
        /// Uses the first non-null row of sheet 0 as the header row and maps each column index with
        /// non-blank text to that text.
        /// </summary>
        private Dictionary<int, string> ReadHeaders(IWorkbook wb)
        {
            Dictionary<int, string> results = new Dictionary<int, string>();
            ISheet sheet = wb.GetSheetAt(0);
            if (sheet == null)
            {
                throw new BaseMessageException("Не вдалося отримати Sheet(0)");
            }
            int rows = sheet.PhysicalNumberOfRows;
            IRow r = null;
            for (int i = 0; i < rows; i++)
            {
                r = sheet.GetRow(i);
                if(r != null) break;
            }
            if (r == null)
            {
                throw new BaseMessageException("Не вдалося просканувати назви рядків");
            }

            // The upper bound is inclusive, and the null check skips the index past the last cell
            // as well as gaps.
            for (int j = r.FirstCellNum; j <= r.LastCellNum; j++)
            {
                ICell cell = r.GetCell(j);
                if(cell != null && !string.IsNullOrWhiteSpace(cell.ToString()))
                {
                    // Concatenating with an empty string stores the cell's text form.
                    results[j] = "" + cell;
                }
            }
            return results;
        }
    }
}
