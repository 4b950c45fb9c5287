using System.Windows;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;

namespace VELVARIA.Helpers.Validation
{
    /// <summary>
    /// Выполняет проверку корректности проводимой операции.
    /// </summary>
    public class ReturnReceiptValidator
    {
        private readonly PaymentStatus sourceOperation;
        private readonly string sourceOperationName;
        private readonly decimal sourceCardSum;
        private readonly bool sourcePayedWithTerminal;

        private readonly PaymentStatus returnOperation;
        private readonly string returnOperationName;
        private readonly decimal returnCardSum;
        private readonly bool returnWithCard;
        private readonly decimal returnSum;
        private readonly bool terminalConnected;

        private const string warningMessage = "Зверніть увагу: обрано функцію \"{0}\" по чеку продажу, " +
            "який було зареєстровано із формою оплати \"{1}\". Відповідно до роз’яснень ДПС, " +
            "повернення коштів за товар здійснюється у тій формі оплати, в якій було здійснено продаж." +
            "\nПродовжити проведення операції повернення за обраною формою оплати?";

        private const string terminalMissingWarning = "Зверніть увагу, відсутнє налаштування POS-терміналу," +
            " через який було здійснено оплату чека, що повертається. Проведення оплати буде здійснено без" +
            " використання терміналу. Продовжити операцію повернення?";

        private const string combinedWarning = "Зверніть увагу, сума повернення перевищує суму транзакції," +
            " яка була здійснена при оплаті через POS-термінал." +
            " Необхідно використати функцію \"Повернення готівкою\" або розподілити " +
            "суму повернення між двома можливими формами повернення";

        /// <summary>
        /// This captures a snapshot of the return receipt and its parent sale at construction.
        /// Later edits to the view model are not seen by ValidatePaymentMethod or Validate.
        /// </summary>
        public ReturnReceiptValidator(ReceiptViewModel viewModel, PaymentStatus operation)
        {
            // Nothing in this class sets this to true, so every branch guarded by
            // terminalConnected is skipped. As a result, Validate never sets AskForRRN and never
            // shows combinedWarning.
            terminalConnected = false;

            // The return counts as a card return if card is the chosen form, or if any card amount
            // is entered under another form (for example a combined return with CardSum 50).
            returnWithCard = (operation == PaymentStatus.PayedWithCard) || viewModel.Payment.CardSum > 0;
            returnOperation = operation;
            returnOperationName = GetPaymentName(operation);
            returnCardSum = viewModel.Payment.CardSum;
            returnSum = viewModel.Sum;

            // A plain sale is mapped to cash return so that ValidatePaymentMethod compares like
            // with like. A cash sale expects ReturnProductCash, and any other choice triggers the
            // warning.
            if (viewModel.ParentReceipt.PaymentStatus == PaymentStatus.PayedWithoutChange)
                sourceOperation = PaymentStatus.PayedWithCash;
            else
                sourceOperation = viewModel.ParentReceipt.PaymentStatus;
            
            // The warning text uses the parent's own PaymentName, not GetPaymentName, so the
            // wording comes from the stored receipt.
            sourceOperationName = viewModel.ParentReceipt.PaymentName;
            sourceCardSum = viewModel.ParentReceipt.Payment.CardSum;
            sourcePayedWithTerminal = viewModel.ParentReceipt.PayedWithTerminal;
        }

        private string FormattedWarning => string.Format(warningMessage, returnOperationName, sourceOperationName);
        public bool AskForRRN { get; private set; }

        /// <summary>
        /// Проверяет соответствует ли выбранный способ возврата исходному способу оплаты
        /// </summary>
        public bool ValidatePaymentMethod() => sourceOperation == returnOperation ? true : ShowWarning(FormattedWarning);

        /// <summary>
        /// Выполняет основную проверку
        /// </summary>
        public bool Validate()
        {
            // This is reset on each call, so a value left over from an earlier Validate call
            // cannot leak into this one.
            AskForRRN = false;

            switch (sourceOperation)
            {
                // The SellProduct case cannot be reached, because the constructor already rewrote
                // SellProduct to ReturnProductCash.
                case PaymentStatus.PayedWithoutChange:
                case PaymentStatus.PayedWithCash:
                    return ValidateSourcePayedWithCash();
                case PaymentStatus.PayedWithCard:
                    return ValidateSourcePayedWithCard();
                case PaymentStatus.PayedCombined:
                    return ValidateSourcePayedCombined();
                case PaymentStatus.PayedPrepayment:
                    return ValidateSourcePayedPrepayment();
                // Any other parent status passes without checks.
                default:
                    return true;
            }
        }

        /// <summary>
        /// Если исходная операция была проведена на сумму без использования терминала
        /// </summary>
        private bool ValidateSourcePayedWithCash()
        {
            if (!returnWithCard) return true; // Возвращаем по обычной форме

            if (terminalConnected)
            {
                // Можем автоматически возвращать через терминал
                AskForRRN = true; 
                return true;
            }

            return true;
        }

        /// <summary>
        /// Если исходная операция была проведена безналичныйм расчётом
        /// </summary>
        private bool ValidateSourcePayedWithCard()
        {
            // This returns early when both flags are equal, which includes the case where neither
            // the sale nor the current session used a terminal.
            if (sourcePayedWithTerminal == terminalConnected) return true; // Во время покупки терминал был подключен и сейчас тоже
            if (!terminalConnected) return true; // Сейчас терминал не подключен, поэтому возвращаем без него

            // Можем автоматически возвращать через терминал
            AskForRRN = true;
            return true;
        }

        /// <summary>
        /// Если исходная операция была проведена комбинированным способом
        /// </summary>
        private bool ValidateSourcePayedCombined()
        {
            if (!returnWithCard) return true;

            if (terminalConnected)
            {
                if (sourcePayedWithTerminal)
                {
                    // Можем автоматически возвращать через терминал если сумма возврата не превышает размер оплаты картой
                    if (returnCardSum <= sourceCardSum) return true;

                    // The result is the user's choice: OK continues the return and Cancel aborts
                    // it.
                    return ShowWarning(combinedWarning);
                }
                else
                {
                    // Можем автоматически возвращать через терминал
                    AskForRRN = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Если исходная операция была проведена способом предоплаты
        /// </summary>
        private bool ValidateSourcePayedPrepayment()
        {
            if (!returnWithCard) return true;

            if (terminalConnected)
            {
                // Можем автоматически возвращать через терминал
                AskForRRN = true;
            }

            return true;
        }

        /// <summary>
        /// Вывод окна предупреждения о неверном способе проводки операции
        /// </summary>
        private bool ShowWarning(string message)
        {
            // An empty message means there is nothing to ask. GetPaymentName returns empty only
            // for the names, not for the whole message, so FormattedWarning is never empty.
            if (string.IsNullOrEmpty(message))
                return true;
            else
                return LANLARELMessageBox.ShowOKCancel(message) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Возвращает название типа оплаты по типу операции
        /// </summary>
        private string GetPaymentName(PaymentStatus operation)
        {
            // Any status outside the three return forms yields an empty name, which leaves a blank
            // slot in the warning text.
            switch (operation)
            {
                case PaymentStatus.PayedCombined:
                    return "Повернення готівкове/безготівкове";
                case PaymentStatus.PayedWithCard:
                    return "Повернення безготівкове";
                case PaymentStatus.PayedWithCash:
                    return "Повернення готівкою";
                default:
                    return string.Empty;
            }
        }
    }
}
