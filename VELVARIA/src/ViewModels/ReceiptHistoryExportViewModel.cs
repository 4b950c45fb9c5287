/*
 * Exports the operation journal of the current firm to an Excel workbook. The constructor needs a
 * firm ID from the current register. It fills the business unit list with an "all" entry followed
 * by the firm's units, and each change of unit rebuilds the register list the same way. The
 * default period is the current calendar month. Export gathers receipts and reports for the chosen
 * filters, merges them newest first and asks for a file name. It then writes the workbook built by
 * GetXlsBytesByDocuments with NPOI: one row per document under a title row and a row of column
 * numbers.
 */
namespace VELVARIA.ViewModels
{
    using NPOI.SS.UserModel;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Input;
    using Microsoft.Win32;

    using VELVARIA.Core.DataAccess.Interfaces;
    using VELVARIA.Core.Infrastructure;
    using VELVARIA.Core.Models;
    using VELVARIA.Core.Utils;
    using VELVARIA.LANLAREL;
    using VELVARIA.Helpers;
    using VELVARIA.Helpers.Commands;
    using VELVARIA.MainHelpers;
    using VELVARIA.ViewModels.UtilityViewModels;

    public class ReceiptHistoryExportViewModel : DialogViewModelBase
    {
        private BusinessUnit selectedBusinessUnit;
        private Rro selectedRRO;
        private DateTime startDate, endDate;
        /// <summary>
        /// Read from the current register at construction; it is nullable so the constructor can
        /// detect the absence of a register.
        /// </summary>
        private long? currentFirmID;

        private bool selectPrroIsEnabled = true;

        private List<Rro> rros = new List<Rro>();

        private List<BusinessUnit> businessUnits = new List<BusinessUnit>();

        /// <summary>
        /// ID 0 is what SelectedBusinessUnit and Export check to mean all units.
        /// </summary>
        private BusinessUnit allBusinessUnit = new BusinessUnit()
        {
            ID = 0,
            Name = "Всі"
        };

        /// <summary>
        /// This entry always heads RROs after a unit change and is passed unchanged to the history
        /// queries when selected.
        /// </summary>
        private Rro allRro = new Rro()
        {
            ID = 0,
            Name = "Всі"
        };

        public ReceiptHistoryExportViewModel()
        {
            this.currentFirmID = LANLARELApi.CurrentRegister?.FirmId;
            // Executing cancel here does not stop the constructor, so it returns right after,
            // because the code below reads currentFirmID.Value.
            if (!this.currentFirmID.HasValue)
            {
                CancelCommand?.Execute(null);
                return;
            }

            this.BusinessUnits.Add(this.allBusinessUnit);
            this.BusinessUnits.AddRange(this.GetBusinessUnits());

            // At this point the list holds at least the "all" entry, so the "all" entry becomes
            // the selection, which in turn loads the register list.
            if(this.BusinessUnits != null && this.BusinessUnits.Count() > 0)
                this.SelectedBusinessUnit = this.BusinessUnits[0];

            // The period runs from the 1st to the last day of the current month, e.g. the 1st to
            // the 30th in a 30-day month, both at midnight.
            var year = DateTime.Now.Year;
            var month = DateTime.Now.Month;
            StartDate = new DateTime(year, month, 1);
            EndDate = new DateTime(year, month, DateTime.DaysInMonth(year, month));

            ExportCommand = new RelayCommand(Export);
        }

        private List<BusinessUnit> GetBusinessUnits()
        {
            var buEngine = ServiceLocator.Get<IBusinessUnitEngine>();

            // Any missing link in the main window chain gives null, and then only the register's
            // firm ID is compared.
            var idForFiltration = MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU;

            // When either the selected firm's EDRPOU or the register's firm ID equals 34554363,
            // only the units with IDs 333418 and 333422 are kept. Otherwise every unit of the firm
            // is returned.
            if (idForFiltration == "34554363" || LANLARELApi.CurrentRegister.FirmId == 34554363)
                return buEngine.GetBusinessUnitsByFirmID(this.currentFirmID.Value).Where(b => b.ID == 333418 || b.ID == 333422).ToList();

            return buEngine.GetBusinessUnitsByFirmID(this.currentFirmID.Value);
        }

        public ICommand ExportCommand { get; }

        public List<BusinessUnit> BusinessUnits
        {
            get => this.businessUnits;
            set
            {
                this.SetField(ref this.businessUnits, value);
            }
        }

        private List<Rro> GetRro()
        {
            var rroEngine = ServiceLocator.Get<IRroEngine>();

            var idForFiltration = MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU;

            // Same firm check as in GetBusinessUnits, filtering registers by BusinessUnitID so
            // that the register list for all units matches the reduced unit list.
            if (idForFiltration == "34554363" || LANLARELApi.CurrentRegister.FirmId == 34554363)
                return rroEngine.GetRroByFirm(this.currentFirmID.Value).Where(b => b.BusinessUnitID == 333418 || b.BusinessUnitID == 333422).ToList();

            return rroEngine.GetRroByFirm(this.currentFirmID.Value);
        }

        public BusinessUnit SelectedBusinessUnit
        {
            get => this.selectedBusinessUnit;
            set
            {
                if(this.SetField(ref this.selectedBusinessUnit, value))
                {
                    var newRro = new List<Rro>();
                    newRro.Add(this.allRro);

                    // The "all" unit lists every register of the firm; any other unit lists only
                    // the registers returned for its own ID.
                    if (selectedBusinessUnit.ID == 0)
                        newRro.AddRange(this.GetRro());
                    else
                        newRro.AddRange(ServiceLocator.Get<IRroEngine>().GetRroByBusinessID(selectedBusinessUnit.ID));

                    // A new list is assigned so the change notification fires, and the "all"
                    // register at index 0 becomes selected.
                    this.RROs = newRro;
                    this.SelectedRro = this.RROs[0];
                }
            }
        }

        public List<Rro> RROs
        {
            get => this.rros;
            set
            {
                this.SetField(ref this.rros, value);
            }
        }

        public Rro SelectedRro
        {
            get => this.selectedRRO;
            set
            {
                this.SetField(ref selectedRRO, value);
            }
        }

        public bool SelectPrroIsEnabled
        {
            get => this.selectPrroIsEnabled;
            set
            {
                this.SetField(ref this.selectPrroIsEnabled, value);
            }
        }

        public DateTime StartDate
        {
            get => this.startDate;
            set
            {
                this.SetField(ref this.startDate, value);
            }
        }

        public DateTime EndDate
        {
            get => this.endDate;
            set
            {
                this.SetField(ref this.endDate, value);
            }
        }

        protected void Export()
        {
            List<IDocumentViewModel> documents = new List<IDocumentViewModel>();

            var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            var reportEngine = ServiceLocator.Get<IReportEngine>();

            // The placeholder unit is passed as null rather than as a unit with ID 0.
            var bu = this.SelectedBusinessUnit.ID == 0 ? null : this.SelectedBusinessUnit;

            // Both queries share the same firm, period, unit and register. The receipt query also
            // passes Undefined for payment status and order, and null for its remaining filters.
            var receipts = receiptEngine.GetReceiptsHistory(currentFirmID.Value, this.StartDate, this.EndDate, bu, null, this.SelectedRro, PaymentStatus.Undefined, PaymentOrder.Undefined, null, null);
            var reports = reportEngine.GetReportsHistory(currentFirmID.Value, this.StartDate, this.EndDate, bu, null, this.SelectedRro, null);

            receipts.ForEach(receipt => documents.Add(new ReceiptViewModel(receipt)));
            reports.ForEach(report => documents.Add(new ReportViewModel(report)));

            // Receipts and reports are interleaved by OrderDate, latest first.
            documents = documents.OrderByDescending(d => d.OrderDate).ToList();

            // The suggested file name carries the period in the current culture's short date
            // format.
            string fileName = "Журнал операцій за період " + StartDate.ToShortDateString() + " - " + EndDate.ToShortDateString();
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "EXCEL file (*.xlsx)|*.xlsx",
                FileName = fileName
            };

            // Nothing is written if the save dialog is cancelled, and the export dialog below is
            // closed in either case.
            if (saveFileDialog.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllBytes(saveFileDialog.FileName, GetXlsBytesByDocuments(documents));
                }
                catch (IOException ex)
                {
                    // Only IOException is caught; it is shown and logged, and the export dialog
                    // still closes.
                    LANLARELMessageBox.ShowOK($"Процес не може отримати доступ до файлу {saveFileDialog.FileName}, так як цей файл використовується іншим процесом", System.Windows.MessageBoxImage.Error);
                    Logger.LogException(ex);
                }
            }

            InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
        }

        /// <summary>
        /// Generates the xlsx file bytes for the given documents
        /// </summary>
        private byte[] GetXlsBytesByDocuments(List<IDocumentViewModel> documents)
        {
            ExcelDocStyle excelStyle = new ExcelDocStyle("Журнал операцій", true);

            // Row 0 holds the column titles and row 1 their numbers; document rows start at row 2.
            int currentRow = 0;

            IRow titleRow = excelStyle.Sheet.CreateRow(currentRow++);
            IRow headerRow = excelStyle.Sheet.CreateRow(currentRow++);

            // NPOI row heights are in twentieths of a point, so 1000 gives a 50-point title row.
            titleRow.Height = 1000;

            // There are ten columns, 0 to 9. Each pass writes the title and sets the width, and
            // below the title it writes a number one higher than the index, e.g. "1" under column
            // 0. Widths are in 1/256 of a character, so 5000 is about 19.5 characters.
            for (int headerCell = 0; headerCell <= 9; headerCell++)
            {
                var title = titleRow.CreateCell(headerCell);
                var header = headerRow.CreateCell(headerCell);

                title.CellStyle = excelStyle.HeaderTableStyle;
                header.CellStyle = excelStyle.TableDataStyle;

                string num = (headerCell + 1).ToString();

                switch (headerCell)
                {
                    case 0:
                        title.SetCellValue("Дата та час");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 5000);
                        break;
                    case 1:
                        title.SetCellValue("ГО");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 6000);
                        break;
                    case 2:
                        title.SetCellValue("ФН операції");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4000);
                        break;
                    case 3:
                        title.SetCellValue("ФН ПРРО");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4000);
                        break;
                    case 4:
                        title.SetCellValue("Касир");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4000);
                        break;
                    case 5:
                        title.SetCellValue("Операція");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4000);
                        break;
                    case 6:
                        title.SetCellValue("№");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4000);
                        break;
                    case 7:
                        title.SetCellValue("Сума, грн");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4000);
                        break;
                    case 8:
                        title.SetCellValue("Знижка, грн");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 4500);
                        break;
                    case 9:
                        title.SetCellValue("Коментар");
                        excelStyle.Sheet.SetColumnWidth(headerCell, 8000);
                        break;
                    default:
                        break;

                }

                header.SetCellValue(num);
            }

            // Each document takes one row with the same ten columns in the same order as the
            // titles.
            foreach (var document in documents)
            {
                var currentHeader = excelStyle.Sheet.CreateRow(currentRow++);

                for (int cell = 0; cell <= 9; cell++)
                {
                    var item = currentHeader.CreateCell(cell);
                    item.CellStyle = excelStyle.TableDataStyle;

                    switch (cell)
                    {
                        case 0:
                            // The date is written as text with a fixed day.month.year and 24-hour
                            // time pattern rather than as an Excel date.
                            item.SetCellValue(document.OrderDate.ToString("dd.MM.yyyy HH:mm:ss"));
                            break;
                        case 1:
                            item.SetCellValue(document.BusinessUnitName);
                            break;
                        case 2:
                            item.SetCellValue(document.FiscalNumber);
                            break;
                        case 3:
                            item.SetCellValue(document.CashRegisterFiscalNumber);
                            break;
                        case 4:
                            item.SetCellValue(document.CashierName);
                            break;
                        case 5:
                            item.SetCellValue(document.OperationName);
                            break;
                        case 6:
                            item.SetCellValue(document.LocalNumber);
                            break;
                        case 7:
                            // Amounts are written as text with two decimals and at least one
                            // integer digit, e.g. 0.5 becomes "0.50" with the culture's decimal
                            // separator.
                            item.SetCellValue(string.Format("{0:#0.00}", document.Sum));
                            break;
                        case 8:
                            // Only receipts have a discount; in report rows this cell gets the
                            // style but stays empty.
                            if (document is ReceiptViewModel r)
                            {
                                item.SetCellValue(string.Format("{0:#0.00}", r.DiscountSum));
                            }
                            break;
                        case 9:
                            item.SetCellValue(document.Comment);
                            break;
                        default:
                            break;

                    }
                }
            }

            // The workbook is serialized in memory and returned as bytes; Export writes them to
            // the chosen file.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                excelStyle.WorkBook.Write(memoryStream);
                return memoryStream.ToArray();

            }
        }
    }
}
