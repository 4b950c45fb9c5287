/*
 * Collects user-facing messages in Ukrainian and a few key names under one static class. Most are
 * fixed constants. The three methods insert a fiscal number into their message through the
 * string.Format placeholder {0}.
 */
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.Utils
{
    public static class ConstStrings
    {
        public const string InvalidParameterError = "Недопустиме значення параметра";
        public const string InvalidOperationError = "Недопустима операція";

        /// <summary>
        /// These are key names whose value equals the constant's name, and the same text is needed
        /// wherever the keys are stored and read.
        /// </summary>
        public const string CERTPATHTOKEN = "CERTPATHTOKEN";

        public const string CERTPATH = "CERTPATH";

        public const string USETOKEN = "USETOKEN";

        public const string SHOWREPORTADDITIONALINFO = "SHOWREPORTADDITIONALINFO";

        /// <summary>
        /// Says that the registration of this ПРРО was cancelled and only a Z-report and closing
        /// the shift are allowed; the number fills {0}.
        /// </summary>
        public static string RROCloseRegister(long FiscalNumberRro) => string.Format("Для ПРРО з фіскальним номером {0} скасовано реєстрацію. Дозволяється тільки реєстрація Z-звіту та закриття зміни.", FiscalNumberRro);

        //Каса с фискальным номером%VALnumber%не зарегистрирована
        public static string RRONotRegister(long FiscalNumberRro) => string.Format("ПРРО з фіскальним номером {0} не зареєстрований", FiscalNumberRro);

        //Каса с фискальным номером №%VALnumber% отсутвует в базе, либо у пользователя эмеет ограниченный к ней доступ
        public static string RRONoAccOrAbsent(long FiscalNumberRro) => string.Format("Каса з фіскальним номером №{0} відсутня в базі, або у користувача обмежений до неї доступ.", FiscalNumberRro);

        /// <summary>
        /// Generic validation messages: an empty field, a bad email, too little cash to pay out, a
        /// sum or value not above zero, a value out of range and a bad format.
        /// </summary>
        public const string EmptyFieldError = "Необхідно заповнити поле";

        public const string WrongEmailFormatError = "Email невірного формату";

        public const string CashRegisterInsufficientFundsError = "Недостатньо коштів на касі для видачі";

        public const string NegativeSumError = "Сума повинна бути більше нуля";

        public const string NegativeValError = "Значення повинне бути більше нуля";

        public const string OutOfBoundsError = "Значення виходить за межі допустимих значень";

        public const string WrongFormatError = "Поле невірного формату";

        /// <summary>
        /// Messages for the ФН field. They cover a wrong value and the missing number of the sale
        /// receipt needed to register or search a return receipt. The last one covers the missing
        /// storno receipt number when searching for it.
        /// </summary>
        public const string WrongFNFormatError = "Введено некоректне значення ФН";

        public const string EmptyFNFieldError = "Для реєстрації видаткового чека на сервері ФСКО необхідно ввести фіскальний номер чека продажу, який підтверджує придбання товару (отримання послуги)";

        public const string SearchEmptyFNFieldError = "Для пошуку видаткового чека на сервері ФСКО необхідно ввести фіскальний номер чека продажу, який підтверджує придбання товару (отримання послуги)";

        public const string EmptyFNFieldStornoError = "Для пошуку видаткового чека на сервері ФСКО необхідно ввести фіскальний номер чека сторнування";

        public const string CheckReiciptFormatError = "Необхідно обрати формат чека, який буде надіслано на Email";

        /// <summary>
        /// This is a key name, not a message, and its value uses underscores, unlike the constant's
        /// name.
        /// </summary>
        public const string SelectedFirmIDByUser = "SELECTED_FIRM_BY_USER";
        /// <summary>
        /// A percent discount must lie from 0 to 100 inclusive, and a sum discount must not exceed
        /// the goods total.
        /// </summary>
        public const string PercentDiscountError = "Знижка повина бути у проміжку між 0 та 100 включно";

        public const string SumDiscountError = "Знижка повина бути менше або рівна сумі по товарам";

        /// <summary>
        /// Messages for returning online after offline work: the connection was lost while sending
        /// the offline package, the ПРРО was used on other devices meanwhile, or there is no
        /// connection. The last ones state that the offline session start document must come first.
        /// </summary>
        public const string LostConnectInRestoringOfflineSession = "Не вдалося відновити онлайн сесію.\nЗник зв'язок с сервером ФСКО під час передачі офлайн пакету.";

        public const string UsingRroInOtherDevise = "Неможливо повернутися до режиму онлайн, оскільки, під час роботи в офлайн режимі на даному пристрої, одночасно здійснювалась робота на інших пристроях";

        public const string FirstOfflineDocMustBeeBeginOffileSession = "Першим у пакеті документів офлайн сесії повинен бути документ типу \"Початок офлайн сесії\"";

        public const string ConnectionErrorRestoringOfflineSession = "Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО";

        public const string BeginOfflSessNotFirstDoc = "\"Початок офлайн сесії\" повинен бути першим у першому пакеті документів офлайн сесії";

        /// <summary>
        /// The operation is aborted because the user certificate password is empty.
        /// </summary>
        public const string AbortOprPwdIsEmpty = "Неможливо виконати операцію, необхідно ввести пароль до сертифікату користувача";

        public const string NoAccForUser = "Відсутній доступ до ПРРО";

        public const string NoConnectToFSKO = "Відсутній зв'язок з фіскальним сервером";

        /// <summary>
        /// Same text as the exception in the PrgUniqueLocker constructor, which uses its own
        /// literal, so a change here does not reach that exception.
        /// </summary>
        public const string AbortOprPRROIsUsingAnotherProcess = "Неможливо виконати операцію, ПРРО зайнято іншим процесом";

        public const string ShiftClosedOtherDevice = "Зміна була закрита на іншому пристрої.\nДля продовження роботи необхідно відкрити нову зміну";

        /// <summary>
        /// Section names for a receipt document, not user messages.
        /// </summary>
        public const string ReceiptDocToDispHeader = "Header";

        public const string ReceiptDocToDispBody = "Body";

        public const string ReceiptDocToDispFooter = "Footer";

        public const string ReceiptDocToDispFooterEnd = "EndReceipt";

        public const string ShiftIsClosedDevice = "Поточну зміну на ПРРО уже було закрито. Для продовження роботи необхідно відкрити зміну";

        /// <summary>
        /// Receipt-search failures on the ДПС server, for a return receipt, a storno receipt and
        /// the sale receipt a return is based on.
        /// </summary>
        public const string SearchReturnReceiptError = "Чек повернення не знайдено на сервері ДПС";

        public const string SearchStornoReceiptError = "Чек сторнування не знайдено на сервері ДПС";

        public const string SearchFiscalisedReceiptError = "Чек продажу, на підставі якого здійснюється повернення, не знайдено на сервері ДПС";

        public const string ReturnStornoReceiptError = "Неможливо повернути вже сторнований чек";

        /// <summary>
        /// Checks on customer data for a return. The name may hold only letters and hyphens, the
        /// document type only letters, and the document details only letters and digits. None of
        /// these, nor the return reason, may be empty.
        /// </summary>
        public const string GoodsCustomerWrongFullName = "Прізвише ім'я по батькові може містити лише літери та знак дефісу";

        public const string GoodsCustomerWrongDocumentType = "Поле Документ може містити лише літери";

        public const string GoodsCustomerWrongDocumentDescribe = "У полі відомості про документ дозволено використовувати лише числові та алфавітні символи";

        public const string GoodsCustomerEmptyFullName = "Не введено ПІБ покупця";

        public const string EmptyDocumentType = "Не введено назву документа";

        public const string EmptyDocumentDescribeInfo = "Не введено відомості про документ";

        public const string EmptyReturnDescriptionOfGoods = "Не введено причину повернення товару";

        public const string ActReturnTitle = "Акт про видачу коштів при поверненні товару";

        public const string ActStornoTitle = "Акт про скасування помилкової суми розрахунків (сторно)";

        public const string ActExpenseTitle = "Акт про скасування помилкової суми розрахунків (видатковий чек)";

        /// <summary>
        /// Three identical texts for the three acts, asking the user to fill all fields before
        /// posting.
        /// </summary>
        public const string SpendActStornoError = "Для проведення акту, необхідно заповнини всі поля";

        public const string SpendActExpenseError = "Для проведення акту, необхідно заповнини всі поля";

        public const string SpendActReturnReceiptError = "Для проведення акту, необхідно заповнини всі поля";
    }
}
