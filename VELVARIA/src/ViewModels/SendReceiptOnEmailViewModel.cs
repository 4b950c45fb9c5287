/*
 * Backs a dialog that emails a receipt PDF to an address the user types. The recipient is
 * validated whenever it changes and again on form validation, and HasErrors also includes a basic
 * address check. The OK action sends the mail through MailHelper with a receipt link and reports
 * success or failure in a message box.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Helpers.Validation;
using System.Threading.Tasks;
using System.Windows;

namespace VELVARIA.ViewModels
{
    public class SendReceiptOnEmailViewModel : DialogViewModelBase
    {
        private string recepient;
        private bool isPdfReceipt;
        private bool isJpgReceipt;
        private byte[] receiptPdf;
        private bool isEnabledButtonOk = true;
        private MailSettings mailSettings;
        private string receiptLink = string.Empty;

        /// <summary>
        /// When the link is null or blank, OkClick builds one from the receipt number and the cash
        /// register number; PDF format is preselected.
        /// </summary>
        public SendReceiptOnEmailViewModel(MailSettings mailSettings,string receiptNumber, string cashregisterNumber, byte[] receiptPdf,string link = null)
        {
            receiptLink = link;
            ReceiptNumber = receiptNumber;
            CashRegisterNumber = cashregisterNumber;
            IsPdfReceipt = true;
            okActionAsync = OkClick;
            this.receiptPdf = receiptPdf;
            this.mailSettings = mailSettings;
        }

        /// <summary>
        /// Reports errors even before any field is touched, because InvalidFields fails on an empty
        /// recipient.
        /// </summary>
        public override bool HasErrors => base.HasErrors || InvalidFields();

        public string ReceiptNumber { get; }
        public string CashRegisterNumber { get; }

        public string Recepient
        {
            get => recepient;
            set {
                // Validation runs only when SetField reports an actual change, and it files errors
                // under the key "EmailA".
                if (SetField(ref recepient, value))
                {
                    ValidateEmail(value, "EmailA");
                }
            }
        }

        public bool IsEnableButtonOk
        {
            get => isEnabledButtonOk;
            set => SetField(ref isEnabledButtonOk, value);
        }

        public bool IsPdfReceipt
        {
            get => isPdfReceipt;
            set => SetField(ref isPdfReceipt, value);
        }

      

        /// <summary>
        /// An empty recipient raises a change notification and returns false without sending. The
        /// mail's subject carries the receipt number; the body and image bytes are empty and the
        /// PDF is attached. A false result from MailHelper shows an error and returns false.
        /// </summary>
        private async Task<bool> OkClick()
        {
            if (string.IsNullOrEmpty(Recepient))
            {
                OnPropertyChanged(nameof(Recepient));
                return false;
            }

            string link;
            if(!string.IsNullOrWhiteSpace(receiptLink))
            {
                link = $"{receiptLink}";
            }
            else
            {
                link = "https://cabinet.tax.gov.ua/cashregs/check?id=" + ReceiptNumber + "&fn=" + CashRegisterNumber;
            }

            var result = await MailHelper.SendImageMailMessage(mailSettings, Recepient, "Чек №" + ReceiptNumber, string.Empty, new byte[0], receiptPdf, link);

            if (!result)
            {
                LANLARELMessageBox.ShowOK("Не вдалося відправити пошту", MessageBoxImage.Error);
                return false;
            }
            LANLARELMessageBox.ShowOK("Чек № " + ReceiptNumber + "\nвідправлено на email: " + Recepient);
            return result;
        }

        protected override void ValidateForm()
        {
            ValidateEmail(Recepient, nameof(Recepient));
        }
        /// <summary>
        /// A recipient is invalid when it is empty, has no "@", or is rejected by
        /// EmailValidationRule.
        /// </summary>
        private bool InvalidFields()
        {
            // basic check
            if (string.IsNullOrEmpty(Recepient) || !Recepient.Contains("@") || EmailValidationRule.IsRejectEmail(Recepient))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Clears the field's earlier errors first and then adds at most one: the required-field
        /// error for blank input, otherwise the format error.
        /// </summary>
        private void ValidateEmail(string value, string fieldName)
        {
            RemoveAllErrors(fieldName);
            if (string.IsNullOrWhiteSpace(value))
            {
                AddError(fieldName, "Необхідно заповнити поле", false);
                return;

            }

            if (!value.Contains("@") || EmailValidationRule.IsRejectEmail(value))

            {
                AddError(fieldName, "Email невірного формату", false);
            }
        }
    }
}
