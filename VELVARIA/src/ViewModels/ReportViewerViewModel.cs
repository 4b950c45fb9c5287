/*
 * Shows a stored report in a dialog. It reloads the report by the id of the passed view model and
 * takes the cash and card sums for sales and returns. It then builds sales and return rate lists
 * that also include every known rate missing from the report, sorted by letter. Print opens a
 * print dialog for the reloaded report, and SaveXML is offered only for fiscalised reports that
 * have XML. On OK, an edited note is saved and copied back to the passed view model.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace VELVARIA.ViewModels
{
    public class ReportViewerViewModel : DialogViewModelBase
    {
        public List<RateViewModel> SalesRates { get; private set; } = new List<RateViewModel>();
        public List<RateViewModel> ReturnRates { get; private set; } = new List<RateViewModel>();

        private ReportViewModel originalVM;
        private string note;
        public ReportViewerViewModel(ReportViewModel vm)
        {
            var reportEngine = ServiceLocator.Get<IReportEngine>();
            // A fresh ReportViewModel is loaded by id instead of using vm. Edits therefore go
            // through ReportVM, and only Note is copied back to vm in Confirm.
            this.ReportVM = new ReportViewModel(reportEngine.GetReportID(vm.ID));
            note = ReportVM.Note;
            // Only the first payment of each type counts, and with no payment of that type the sum
            // is 0.
            this.CashSalesPaymentSum = this.ReportVM.SalesPayments.Where(s => s.Type == PaymentType.Cash)?.FirstOrDefault()?.DisplaySum ?? 0;
            this.CardSalesPaymentSum = this.ReportVM.SalesPayments.Where(s => s.Type == PaymentType.Card)?.FirstOrDefault()?.DisplaySum ?? 0;
            this.CashReturnPaymentSum = this.ReportVM.ReturnPayments.Where(s => s.Type == PaymentType.Cash)?.FirstOrDefault()?.DisplaySum ?? 0;
            this.CardReturnPaymentSum = this.ReportVM.ReturnPayments.Where(s => s.Type == PaymentType.Card)?.FirstOrDefault()?.DisplaySum ?? 0;
            originalVM = vm;
            FormRates();

            this.okAction = Confirm;
            this.VisibleSaveXML = ReportVM.Status == DocumentStatus.Fiscalised && ReportVM.XML != null;
            PrintCommand = new RelayCommand(Print);
            SaveXMLCommand = new RelayCommand(SaveXML);
        }

        public bool VisibleSaveXML { get; }

        public decimal CashSalesPaymentSum { get; }
        public decimal CardSalesPaymentSum { get; }
        public decimal CashReturnPaymentSum { get; }
        public decimal CardReturnPaymentSum { get; }

        public ReportViewModel ReportVM { get; }

        public ICommand PrintCommand { get; }
        private void Print()
        {
            ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, new DocumentForPrintViewModel(ReportVM));
        }

        public ICommand SaveXMLCommand { get; }
        private void SaveXML()
        {
            // The file name is the report name plus the order date in the current culture's short
            // date form.
            var name = $"{ReportVM.Name} за дату {ReportVM.OrderDate.ToShortDateString()}";
            FileHelper.SaveXML(name, ReportVM.XML);
        }

        public string Note
        {
            get => note;
            set => SetField(ref note, value, nameof(Note));
        }
        private void FormRates()
        {
            var allRates = ServiceLocator.Get<IRateEngine>().GetAllRates();
            // The report's own rates are copied first, so they keep their values.
            foreach (var rateSale in ReportVM.SalesRates)
            {
                SalesRates.Add(rateSale);
            };
            foreach (var rateRet in ReportVM.ReturnRates)
            {
                ReturnRates.Add(rateRet);
            }
            // Each rate from the engine is added only if no entry with its ID exists yet. For
            // example, if the report has rates A and B and the engine knows A, B and C, both lists
            // end up with A, B and a new entry for C.
            foreach (var rate in allRates)
            {
                if (SalesRates.Where(r => r.ID == rate.ID).FirstOrDefault() == null)
                {
                    SalesRates.Add(new RateViewModel(rate));
                }
                if (ReturnRates.Where(r => r.ID == rate.ID).FirstOrDefault() == null)
                {
                    ReturnRates.Add(new RateViewModel(rate));
                }
            }
            // The lists are replaced by new lists sorted by Letter. This is possible because the
            // setters are private.
            SalesRates = SalesRates.OrderBy(r => r.Letter).ToList();
            ReturnRates = ReturnRates.OrderBy(r => r.Letter).ToList();
        }

        private bool Confirm()
        {
            // The note is written only when it changed. It is saved through ReportVM and then
            // mirrored onto the passed view model so that object matches. The method always
            // returns true, so the dialog closes.
            if (Note != ReportVM.Note)
            {
                ReportVM.Note = Note;
                ReportVM.Save();
                originalVM.Note = Note;
            }
            return true;
        }
    }
}
