/*
 * Drives the return-receipt grid: the cashier finds a fiscalised sale by its fiscal number or
 * picks one from a list of recent sales, and the return receipt is then filled from that sale.
 * Typing in FiscalNumberToFind validates the text and either searches the receipt log or reloads
 * the recent list into LastReceipts. SearchReceipt and SelectThisReceipt fetch the sale through
 * the receipt facade, reject it when its test/fiscal mode differs from the opened shift, attach it
 * as the parent, and FillReceipt copies the parent positions into ReturnPositions. Edits on a
 * return position flow back into the parent through Position_PropertyChanged, which then rebuilds
 * the receipt's return positions. The view model subscribes to the main window's offline flag and
 * removes that subscription in Dispose.
 */
using VELVARIA.ViewModels.Common;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Facades;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.ReceiptViewModels;
using VELVARIA.Core.Models;
using VELVARIA.Core.Infrastructure.LocalStorage;

namespace VELVARIA.ViewModels
{
  public class ReturnReceiptGridViewModel : CashRegisterGridBaseViewModel
  {
    /// <summary>
    /// The label text also serves as the toggle state. SetAllPositionsCheck compares against this
    /// exact string, so every literal used for it must stay identical.
    /// </summary>
    private string selectAllPositionText = "Обрати всі позиції чеку";
    private IReceiptFacade receiptFacade;
    private readonly ICashRegisterService cashRegisterService;
    private string fiscalNumberToFind;
    /// <summary>
    /// Positions offered for return. The setter flags each item as a return position before storing
    /// the list.
    /// </summary>
    private List<ReceiptPositionViewModel> returnPositions = new List<ReceiptPositionViewModel>();
    private List<Receipt> lastReceipts = new List<Receipt>();
    private string receptListLabel = "ОСТАННІ ЧЕКИ";
    private string selectedCashRegister;
    /// <summary>
    /// A cached copy of the main window's offline flag, kept current by
    /// MainWindowViewModel_PropertyChanged and read by TxbEnterGoodsNameEnbaled.
    /// </summary>
    private bool isOffline;

    public ReturnReceiptGridViewModel(LocalStorage storage, ICashRegisterNavigator navigator) : base(storage, navigator)
    {
      this.receiptFacade = ServiceLocator.Get<IReceiptFacade>();
      this.cashRegisterService = ServiceLocator.Get<ICashRegisterService>();
      GridController = new GridController<Goods>(GridID.ReturnReceipt, storage);

      // Fill is enabled only when a parent sale is attached and the state allows editing.
      FillReceiptCommand = new RelayCommand(FillReceiptEnabled, FillReceipt);
      SelectThisReceiptCommand = new RelayCommand(SelectThisReceipt);
      ReceiptViewCommand = new RelayCommand(ReceiptView);
      SearchReceiptCommand = new AsyncRelayCommand(SearchReceiptEnabled, SearchReceipt);
      FindReceiptsByFiscalNumberCommand = new RelayCommand(FindReceiptsByFiscalNumber);
      SetAllPositionsCheckCommand = new RelayCommand(SetAllPositionsCheck);
      // The flag is read once here and then kept in step by the handler. Dispose removes the
      // handler, so the main window does not keep this instance alive.
      isOffline = MainHelper.Instance.MainWindowViewModel.IsOffline;
      MainHelper.Instance.MainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;
      // The user's registers are held as strings, which is why they are later compared as text and
      // converted with Convert.ToInt64.
      CashRegisters = cashRegisterService.GetRROByUser(LANLARELApi.CurrentUserID);
      try
      {
        // First throws when no register matches the current register's fiscal number. The
        // exception is logged and rethrown only when MainData.IsCurrentRroRegisterOnFSCO is true;
        // otherwise SelectedCashRegister stays null.
        SelectedCashRegister = CashRegisters.First(r => cashRegister.FiscalNumber.ToString() == r);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        if (MainData.IsCurrentRroRegisterOnFSCO())
          throw;
      }

    }

    public string SelectAllPositionText
    {
      get => selectAllPositionText;
      set => SetField(ref selectAllPositionText, value);
    }

    /// <summary>
    /// Список касс пользователя
    /// </summary>
    public IEnumerable<string> CashRegisters { get; }

    /// <summary>
    /// Выбранная касса
    /// </summary>
    public string SelectedCashRegister
    {
      get { return selectedCashRegister; }
      set
      {
        if (SetField(ref selectedCashRegister, value))
        {
          // Validation can change HasErrors, which SearchReceiptEnabled reads, so the search
          // command re-evaluates its CanExecute right after.
          ValidateEmptyField(value);
          SearchReceiptCommand.RaiseCanExecuteChanged();
        }
      }
    }

    /// <summary>
    /// Доступен ли ввод полей (параметр всегда ИСТИНА, необходимо для правильного отображения)
    /// </summary>
    public bool CanEnterFN => true;

    /// <summary>
    /// Запрет цен (в соответствии с настройкой кассы)
    /// </summary>
    public bool PriceReadonly => !cashRegister.CanEditReturnPrice;

    /// <summary>
    /// Возможность ввода наименования
    /// </summary>
    public override bool TxbEnterGoodsNameEnbaled => OperationsNotBlocked && !isOffline;

    /// <summary>
    /// Возвращает была ли найдена родительская копия фискального чека
    /// </summary>
    private bool HasParent => ReceiptVM != null && ReceiptVM.HasParent;

    /// <summary>
    /// Фискальный номер по которому необходимо найти фискальный чек
    /// </summary>
    public string FiscalNumberToFind
    {
      get { return fiscalNumberToFind; }
      set
      {
        if (SetField(ref fiscalNumberToFind, value))
        {
          // Clearing the field brings back the recent-receipt list. Any other text is validated,
          // and the log is searched only when validation added no error.
          if (string.IsNullOrWhiteSpace(value))
          {
            LoadLastReceipts();
          }
          else
          {
            ValidationFNField(value);
            if (!HasErrors)
            {
              FindReceiptsByFiscalNumber();
            }
          }
        }
        // These notifications fire on every assignment, even unchanged ones, so the not-found
        // message and visibility flags always match the current text and list.
        OnPropertyChanged(nameof(NoFindReceiptLabel));
        OnPropertyChanged(nameof(IsFindReceiptEmpty));
        OnPropertyChanged(nameof(IsFindReceiptNoEmpty));
      }
    }

    /// <summary>
    /// Фискальный номер ККМ для выбора чеков в журнале
    /// </summary>

    public long AlternateFindFNRRO { get; set; }

    /// <summary>
    /// Команда поиска чека по номеру фискального чека
    /// </summary>
    public ICommand FindReceiptsByFiscalNumberCommand { get; }

    /// <summary>
    /// Осуществляет поиск чека по номеру фискального чека
    /// </summary>
    private void FindReceiptsByFiscalNumber()
    {
      if (!string.IsNullOrWhiteSpace(FiscalNumberToFind))
      {
        List<Receipt> receipts;

        // If no shift is cached but the current register records a shift id, the shift is loaded
        // here. The test mode and register id below are then taken from it.
        if (MainHelper.Instance.OpenedShift == null &&
          LANLARELApi.CurrentRegister.DbShiftId != Guid.Empty)
        {
          var shiftEngine = ServiceLocator.Get<IShiftEngine>();
          MainHelper.Instance.OpenedShift = shiftEngine.GetRecord(LANLARELApi.CurrentRegister.DbShiftId);
        }

        var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
        var castomFN = FiscalNumberToFind;
        // Without an opened shift the search runs in fiscal mode (testMode false), and with
        // register id 0 unless AlternateFindFNRRO is set.
        var testMode = MainHelper.Instance.OpenedShift?.TestMode ?? false;
        if (AlternateFindFNRRO > 0L)
        {
          receipts = receiptEngine.SearchReceiptsByFiscalNumber(castomFN, AlternateFindFNRRO, false, 0, 0, testMode); 
        }
        else
        {
          receipts = receiptEngine.SearchReceiptsByFiscalNumber(castomFN, MainHelper.Instance.OpenedShift?.RROID ?? 0, false, 0, 0, testMode);
        }
       
        // Results are sorted newest first, and the heading switches to the found-receipts caption.
        LastReceipts = receipts.OrderByDescending(x => x.OrderDate).ToList();
        ReceptListLabel = "ЗНАЙДЕНІ ЧЕКИ";
      }
    }

    public ICommand ReceiptViewCommand { get; }
    /// <summary>
    /// Looks up the first listed receipt with the given fiscal number and opens its complete view
    /// model in the print dialog. Shift open and close documents are not opened, and an unknown
    /// number does nothing.
    /// </summary>
    private void ReceiptView(object fn)
    {
      if (fn is string rFiscalNumber)
      {
        var result = LastReceipts.Where(d => d.FiscalNumber == rFiscalNumber).FirstOrDefault();
        if (result == null)
        {
          return;
        }

        IDocumentViewModel document = new ReceiptViewModel(result);
        if (document is ReceiptViewModel receipt && (receipt.Type == LANLARELCheckDocumentType.CloseShift || receipt.Type == LANLARELCheckDocumentType.OpenShift))
        {
          return;
        }
        document = document.GetCompleteViewModel();
        ServiceLocator.Get<IWindowDialogService>().ShowDialog("", new DocumentForPrintViewModel(document, false));
      }
    }

    public RelayCommand SelectThisReceiptCommand { get; }
    private void SelectThisReceipt(object fn)
    {
      if (fn is string fiscalNumber)
      {
        // A receipt that already has sales is replaced only after the cashier confirms.
        if (receipt.HasSales)
        {
          var message = "Створення нового чеку призведе\nдо видалення поточного.\n\nСтворити новий чек?";
          var okBtnText = "Створити";
          var cancelBtnText = "Відмінити";
          if (LANLARELMessageBox.ShowYesNo(message, string.Empty, okBtnText, cancelBtnText) != MessageBoxResult.Yes)
          {
            return;
          }
        }

        GenericResult<ReceiptViewModel> receiptResult = null;
        // This waits synchronously for the facade result. Convert.ToInt64 turns a null register
        // into 0 and throws on non-numeric text.
        receiptResult = receiptFacade.AttemptGetReturnReceipt(Convert.ToInt64(SelectedCashRegister), fiscalNumber).Result;
        if (receiptResult.HasError)
        {
          LANLARELMessageBox.ShowOK(receiptResult.Error);
          return;
        }
        if (!IsInOpenedShiftMode(receiptResult.Value))
        {
          return;
        }
        var receiptViewModel = receiptResult.Value;
        // These are the same steps as SearchReceipt but without the fill prompt. FillParentInfo
        // sets ParentReceipt, which the return-position rebuild below relies on.
        receipt.FillParentInfo(receiptViewModel);
        FillReceiptCommand.RaiseCanExecuteChanged();
        FillReceipt();
        ReceiptVM.FillReturnPositionsFromReceipt(ReceiptVM.ParentReceipt!);
        navigator.Refresh();

        // The receipt goes back to edit mode, and the label resets to select-all for the new
        // positions.
        ReceiptEdit();
        SelectAllPositionText = "Обрати всі позиції чеку";
      }
    }

    /// <summary>
    /// A sale is refunded only in the same mode as the opened shift: a test receipt cannot be
    /// refunded in a fiscal shift, nor the other way round. Otherwise the cashier is told why.
    /// </summary>
    private bool IsInOpenedShiftMode(ReceiptViewModel sale)
    {
      // Example: a sale with TestMode true, while the opened shift has TestMode false, gives a
      // message naming both modes and returns false.
      if (sale.TestMode != MainHelper.Instance.OpenedShift!.TestMode)
      {
        string currentShiftMode = sale.TestMode.Value ? "тестовому режимі" : "фіскальному режимі";
        string openedShiftMode = MainHelper.Instance.OpenedShift.TestMode ? "тестовому режимі" : "фіскальному режимі";
        LANLARELMessageBox.ShowOK("Чек зареєстровано у " + currentShiftMode + ". Повернення у " + openedShiftMode + " каси не можливе.");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Позиции возвращаемого чека
    /// </summary>
    public List<ReceiptPositionViewModel> ReturnPositions
    {
      get => returnPositions;
      set
      {
        // The incoming list must not be null, because its items are flagged before SetField runs.
        value.ForEach(x => x.IsReturnPosition = true);
        SetField(ref returnPositions, value);
      }
    }

    /// <summary>
    /// Чеки на найденым ФН
    /// </summary>
    public List<Receipt> LastReceipts
    {
      get => lastReceipts;
      set => SetField(ref lastReceipts, value);
    }

    /// <summary>
    /// Загаловой На Табличке Чеков
    /// </summary>
    public string ReceptListLabel
    {
      get { return receptListLabel; }
      set { SetField(ref receptListLabel, value); }
    }

    /// <summary>
    /// Текст ошибки, когда чек не найден
    /// </summary>
    public string NoFindReceiptLabel => "Фіскальний чек з ФН " + FiscalNumberToFind + " відсутній в Журналі операцій";

    /// <summary>
    /// Если не пустое поле ФН и нет Чеков в DataGrida
    /// </summary>
    public bool IsFindReceiptNoEmpty
    {
      get
      {
        // True when the field is empty and the list has items, or when some listed receipt has
        // exactly the entered number. Example: entering "123" while the list holds only "1234"
        // gives false, so IsFindReceiptEmpty turns true and NoFindReceiptLabel applies.
        return (string.IsNullOrEmpty(FiscalNumberToFind) && LastReceipts?.Any() == true) || (LastReceipts?.Where(x => x.FiscalNumber == FiscalNumberToFind)?.Any() == true);
      }
    }

    /// <summary>
    /// Если пустое поле ФН 
    /// </summary>
    public bool IsFindReceiptEmpty
    {
      get
      {
        return !IsFindReceiptNoEmpty && !string.IsNullOrEmpty(FiscalNumberToFind);
      }
    }

    /// <summary>
    /// Builds the default list from two sources. The first is the loaded receipt's shift. The
    /// second is the shift of the current register's last Z report, used only when that shift's
    /// test mode matches the opened shift. From both, only fiscalised SaleGoods/CheckGoods receipts
    /// are kept.
    /// </summary>
    private void LoadLastReceipts()
    {
      var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
      var reportEngine = ServiceLocator.Get<IReportEngine>();
      var shiftEngine = ServiceLocator.Get<IShiftEngine>();
      var receipts = new List<Receipt>();

      // With no loaded receipt or shift id, the current-shift part is skipped and only the
      // Z-report shift can contribute.
      var shiftId = receipt?.Model?.ShiftID;
      if (shiftId != null)
      {
        var currentShiftReceipts = receiptEngine.GetReceiptsByShift(shiftId.Value);
        if (currentShiftReceipts != null && currentShiftReceipts.Count() > 0)
        {
          // Only registered receipts with DocType SaleGoods and DocSubType CheckGoods are listed.
          receipts.AddRange(currentShiftReceipts.Where(r =>
              r.DocType == LANLARELCheckDocumentType.SaleGoods &&
              r.Status == DocumentStatus.Fiscalised &&
              r.DocSubType == LANLARELCheckDocumentSubType.CheckGoods));
        }
      }

      var lastShiftIdByZReport = reportEngine.GetLastZReportByRRO(MainHelper.Instance.CurrentCashRegister.FiscalNumber)?.ShiftId;
      if (lastShiftIdByZReport != null)
      {
        var lastShift = shiftEngine.GetRecord(lastShiftIdByZReport.Value);
        // Dereferences OpenedShift, so a shift must be open when a Z report exists.
        if (lastShift != null && lastShift.TestMode == MainHelper.Instance.OpenedShift!.TestMode)
        {
          var recipetsByLastzShift = receiptEngine.GetReceiptsByShift(lastShiftIdByZReport.Value);
          if (recipetsByLastzShift != null && recipetsByLastzShift.Count() > 0)
          {
            receipts.AddRange(recipetsByLastzShift.Where(r =>
                r.DocType == LANLARELCheckDocumentType.SaleGoods &&
                r.Status == DocumentStatus.Fiscalised &&
                r.DocSubType == LANLARELCheckDocumentSubType.CheckGoods));
          }
        }
      }

      LastReceipts = receipts.OrderByDescending(x => x.OrderDate).ToList();
      ReceptListLabel = "ОСТАННІ ЧЕКИ";
    }

    public override ReceiptViewModel ReceiptVM
    {
      get => receipt;
      set
      {
        // The setter does work only when the receipt actually changes. The excise-stamp lock and
        // list reload below run on every assignment.
        if (SetField(ref receipt, value))
        {
          // Clearing the search text, if it was not already empty, triggers LoadLastReceipts
          // through the FiscalNumberToFind setter.
          FiscalNumberToFind = string.Empty;
          RemoveAllErrors();
          if (HasParent)
          {
            var parentReceipt = receiptFacade.GetParent(ReceiptVM);
            receipt.FillParentInfo(parentReceipt);

            List<ReceiptPositionViewModel> returnPositions = new List<ReceiptPositionViewModel>();
            // Each parent position's return limit is capped to its enterable quantity before the
            // positions are reused as return candidates.
            receipt.ParentReceipt!.Positions.ToList().ForEach(p => p.MaxQuantityValue = p.QuantityToEnter);
            returnPositions = receipt.ParentReceipt!.Positions.ToList();

            if (receipt.Positions.Any())
            {
              foreach (var pos in receipt.Positions)
              {
                // Positions already on the receipt are matched to parent positions by VendorCode.
                // The first match is marked active and takes the entered quantity and comment.
                var retPos = returnPositions.Where(p => p.VendorCode == pos.VendorCode).FirstOrDefault()!;
                retPos.IsActiveReturnPosition = true;
                retPos.IsReturnPosition = true;
                retPos.QuantityString = pos.QuantityString;
                retPos.Comment = pos.Comment;
              }
            }

            // ToList gives the setter a separate list object, whose items are the parent's
            // position objects.
            ReturnPositions = returnPositions.ToList();            

            // If any position is unselected, the button offers select-all; otherwise it offers
            // clearing.
            if (ReturnPositions.Any(p => !p.IsActiveReturnPosition))
            {
              SelectAllPositionText = "Обрати всі позиції чеку";
            }
            else
            {
              SelectAllPositionText = "Очистити обрані позиції";
            }

            SetPositionsActiveEvent();
            // The return panel takes the parent's payment method from ReceiptStart.
            ReceiptStart();
          }
          else
          {
            ReturnPositions = new List<ReceiptPositionViewModel>();
          }

          // A receipt that already has payments is locked for editing and goes to the payment
          // stage; otherwise it opens in edit mode.
          if (receipt.Payments.Count() > 0)
          {
            ReceiptVM.ReceiptEditEnabled = false;
            ReceiptStart();
          }
          else
          {
            ReceiptEdit();
          }
        }

        //После заводки чека. Закрывает окна с кодами акцизных марок.
        receipt?.Positions.ToList().ForEach(p =>
        {
          p.ExciseStamps.ToList().ForEach(e =>
          {
            e.IsReadonly = true;
          });
        });

        // Runs on every assignment, so the recent list follows the shift of whichever receipt is
        // set.
        LoadLastReceipts();
      }
    }

    public ICommand SetAllPositionsCheckCommand { get; }
    private void SetAllPositionsCheck()
    {
      // The current label decides the direction. Example: with the select-all caption, every
      // position becomes active and the caption switches to the clear caption.
      if (SelectAllPositionText == "Обрати всі позиції чеку")
      {
        ReturnPositions.ForEach(p => p.IsActiveReturnPosition = true);
        SelectAllPositionText = "Очистити обрані позиції";
      }
      else
      {
        ReturnPositions.ForEach(p => p.IsActiveReturnPosition = false);
        SelectAllPositionText = "Обрати всі позиції чеку";
      }
    }


    /// <summary>
    /// Назначает обработчик события у дочерних обьектов класса Позиция.
    /// Обработчик вызываются когда происходит изменения значения поля IsActiveReturnPosition.
    /// </summary>
    public void SetPositionsActiveEvent()
    {
      // Subscribes the change handler on each current return position. FillReceipt and the
      // ReceiptVM setter call it after replacing the list.
      if (ReturnPositions != null && ReturnPositions.Count > 0)
      {
        foreach (var pos in ReturnPositions)
        {
          pos.OnPositionPropertyChanged += Position_PropertyChanged;
        }
      }
    }

    /// <summary>
    /// Обработчик вызываемый при изменении значений у позиции.
    /// </summary>
    private void Position_PropertyChanged(string vendorCode)
    {
      // Copies each return position's selection, comment, excise stamps and quantity onto the
      // parent position with the same VendorCode.
      foreach (var retPos in ReturnPositions!)
      {
        var parentPos = ReceiptVM.ParentReceipt!.Positions.Where(p => p.VendorCode == retPos.VendorCode).FirstOrDefault();
        if (parentPos != null)
        {
          // The handler is detached while copying, so the assignments on the parent position do
          // not re-enter this method. It is attached again afterwards.
          parentPos.OnPositionPropertyChanged -= Position_PropertyChanged;

          parentPos.IsActiveReturnPosition = retPos.IsActiveReturnPosition;
          parentPos.Comment = retPos.Comment;
          parentPos.ExciseStamps = retPos.ExciseStamps;
          parentPos.QuantityString = retPos.QuantityString;

          parentPos.OnPositionPropertyChanged += Position_PropertyChanged;
        }
      }
      // After syncing, the receipt's return positions are rebuilt from the parent, and the
      // select-all caption is recomputed from the new selection.
      ReceiptVM.FillReturnPositionsFromReceipt(ReceiptVM.ParentReceipt!);
      navigator.Refresh();
      if (ReturnPositions!.Any(p => !p.IsActiveReturnPosition))
      {
        SelectAllPositionText = "Обрати всі позиції чеку";
      }
      else
      {
        SelectAllPositionText = "Очистити обрані позиції";
      }
    }

    /// <summary>
    /// Команда заполнения чека на основании найденного ФН чека продажи 
    /// </summary>
    public RelayCommand FillReceiptCommand { get; }

    /// <summary>
    /// Правило для <see cref="FillReceiptCommand"/>
    /// </summary>
    private Predicate<object> FillReceiptEnabled
    {
      get { return o => HasParent && State.CanEdit; }
    }

    private void FillReceipt()
    {
      // Caps return quantities the same way the ReceiptVM setter does, before positions are
      // exposed.
      receipt.ParentReceipt!.Positions.ToList().ForEach(p => p.MaxQuantityValue = p.QuantityToEnter);
      // Закрывает окна с кодами акцизных марок.
      // Запрещает добавлять коды акцизных марок в тех позициях, где они уже заполнены.
      receipt.ParentReceipt!.Positions.ToList().Where(p => p.IsNeedToScanExciseStamp).ToList().ForEach(p =>
      {
         p.ExciseStamps.ToList().ForEach(e =>
         {
           e.IsReadonly = true;
           e.IsAddBtnVisible = false;
         });
      });
      // The return list holds the parent's own position objects, so edits on it and on the parent
      // point at the same items.
      ReturnPositions = receipt.ParentReceipt!.Positions.ToList();
      // The change handlers are attached to the new list, whichever command filled it.
      SetPositionsActiveEvent();
      // As the sale grid's "До оплати": the return panel takes the parent's payment method.
      ReceiptStart();
      navigator.Refresh();
    }

    /// <summary>
    /// Команда поиска фискального чека, на основании которого будет произведен возврат товаров
    /// </summary>
    public AsyncRelayCommand SearchReceiptCommand { get; }

    /// <summary>
    /// Правило для <see cref="SearchReceiptCommand"/>
    /// </summary>
    private Predicate<object> SearchReceiptEnabled
    {
      // Search is offered only for non-empty text that passed validation.
      get { return o => fiscalNumberToFind?.Length > 0 && !HasErrors && CanEnterFN; }
    }

    private async Task SearchReceipt()
    {
      // Awaits the facade. A failed lookup or a mode mismatch ends the search after a message,
      // leaving the receipt unchanged.
      GenericResult<ReceiptViewModel> receiptResult = await receiptFacade.AttemptGetReturnReceipt(Convert.ToInt64(SelectedCashRegister), FiscalNumberToFind);
      if (receiptResult.HasError)
      {
        LANLARELMessageBox.ShowOK(receiptResult.Error);
        return;
      }
      if (!IsInOpenedShiftMode(receiptResult.Value))
      {
        return;
      }
      var receiptVM = receiptResult.Value;
      receipt.FillParentInfo(receiptVM);
      FillReceiptCommand.RaiseCanExecuteChanged();
      // For Prepayment or PartPayPartial the receipt is filled without asking. Otherwise it is
      // filled only if the cashier confirms.
      if (receipt.PaymentOrder == PaymentOrder.Prepayment || receipt.PaymentOrder == PaymentOrder.PartPayPartial)
      {
        FillReceipt();
      }
      else if (LANLARELMessageBox.ShowOKCancel("Перевірка пройшла успішно.\nЗаповнити видатковий чек на основі фіскального чека продажу?\u200E",
        string.Empty, "Продовжити", "Відмінити") == MessageBoxResult.OK)
      {
        FillReceipt();
      }

      // Устанавливаем тип операции
      if (State.PaymentOrder != ReceiptVM.PaymentOrder)
        State.ChangePaymentOrder(ReceiptVM.PaymentOrder);
    }

    private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only the main window's IsOffline change matters here. All other property changes are
      // ignored.
      if (e.PropertyName != "IsOffline")
        return;

      isOffline = MainHelper.Instance.MainWindowViewModel.IsOffline;
      OnPropertyChanged(nameof(TxbEnterGoodsNameEnbaled));
    }

    public override void Dispose()
    {
      base.Dispose();
      // The base disposal runs first, then the subscription made in the constructor is removed.
      MainHelper.Instance.MainWindowViewModel.PropertyChanged -= MainWindowViewModel_PropertyChanged;
    }

    /// <summary>
    /// Проверка фискального номера чека при поиске
    /// </summary>
    /// <param name="value">Фискальный номер чека</param>
    private void ValidationFNField(string value)
    {
      // Errors are cleared first, so every call starts fresh. With no receipt loaded nothing is
      // checked, and the setter goes straight on to search.
      RemoveAllErrors();
      if (ReceiptVM == null)
      {
        return;
      }


      // Both errors can be added for one value, because the checks are independent.
      if (string.IsNullOrWhiteSpace(value))
      {
        AddError(nameof(FiscalNumberToFind), "Для реєстрації видаткового чека на сервері ФСКО необхідно ввести фіскальний номер чека продажу, який підтверджує придбання товару (отримання послуги)");
      }
      if (!Helper.IsValidFiscalNumber(value))
      {
        AddError(nameof(FiscalNumberToFind), "Введено некоректне значення ФН");
      }
    }
  }
}
