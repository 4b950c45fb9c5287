/*
 * Keeps one process-wide session for the cash register: signed-in user and certificate, the open
 * shift, the register view model, its business unit and firm, and the captured UI synchronization
 * context. Opening a shift goes through MainData.OpenShift, loads the Shift record, builds the
 * RROViewModel, resolves business unit then firm, starts the duration timer and publishes the
 * register name to the main window view model. Closing runs service output and
 * MainData.CloseShift, prints the Z-report, then ResetCashRegisterState clears the same state,
 * which the register's ShiftClosed event can also trigger. Post and Send marshal actions onto the
 * captured UI context.
 */
using VELVARIA;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Crypt;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.UC;
using VELVARIA.ViewModels;
using VELVARIA.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace VELVARIA.MainHelpers
{
	/// <summary>
	/// Holds the session-wide state of the register: the signed-in user and certificate, the open
	/// shift, the current register view model, and its business unit and firm. Most members read
	/// LANLARELApi.CurrentRegister, so that must be set before a shift is opened or closed.
	/// </summary>
	public class MainHelper
	{
		/// <summary>
		/// Placeholder shown in place of a register name whenever no shift is open.
		/// </summary>
		private const string SHIFT_DONOT_OPENED = "Немає відкритої зміни";

		private static MainHelper instance;

		private Shift openedShift;

		private IShiftEngine shiftEngine;

		private IRroEngine rroEngine;

		private IBusinessUnitEngine businessUnitEngine;

		private IFirmEngine firmEngine;

		public CertKeyPair CurrentCert;

		private Timers.ShiftDurationChecker shiftDurationChecker;

		public bool ActualChiefCashier;

		public SynchronizationContext uiContext;

		private RROViewModel currentCashRegister;

		/// <summary>
		/// Created lazily on first read, and that first read is when the constructor resolves its
		/// engines from ServiceLocator.
		/// </summary>
		public static MainHelper Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new MainHelper();
				}
				return instance;
			}
			set
			{
				if (instance == null)
				{
					instance = new MainHelper();
				}
			}
		}

		public string UserID { get; set; }

		public User CurrentUser { get; set; }

		/// <summary>
		/// Returns the main window's DataContext when a main window exists, otherwise the private
		/// empty view model; a DataContext of another type gives null through the as-cast, and any
		/// exception leaves the empty view model.
		/// </summary>
		public MainWindowViewModel MainWindowViewModel
		{
			get
			{
				MainWindowViewModel result = emptyMainWnd;
				try
				{
					if ((Application.Current != null) && (Application.Current.MainWindow != null))
					{
						result = (Application.Current?.MainWindow?.DataContext as MainWindowViewModel);
					}
					else
					{
						result = emptyMainWnd;
					}
				}
				catch
				{
				}
				return result;
			}
		}

		/// <summary>
		/// A loaded shift record whose IsOpened flag is false counts as not opened.
		/// </summary>
		public bool IsShiftOpened
		{
			get
			{
				if ((OpenedShift != null) && OpenedShift.IsOpened)
				{
					return true;
				}
				return false;
			}
		}

		public Shift OpenedShift
		{
			get
			{
				return openedShift;
			}
			set
			{
				openedShift = value;
			}
		}

		/// <summary>
		/// Keyed by the current register's fiscal number, with 0 when no RRO is loaded; a missing
		/// stored date comes back as DateTime.MinValue.
		/// </summary>
		public DateTime DtBegOfflineModeCurRRO
		{
			get
			{
				return Store.GetLastDateBeginOfflineCheckByRRO(LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0L) ?? DateTime.MinValue;
			}
		}

		public DateTime DtEndOfflineModeCurRRO
		{
			get
			{
				// Also filtered by the logged-in user id, which is null when LoginData is null.
				return Store.GetDateEndOfflineCheckByRRO(LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0L, MainData.LoginData?.UserId) ?? DateTime.MinValue;
			}
		}

		public RROViewModel CurrentCashRegister
		{
			get
			{
				return currentCashRegister;
			}
			set
			{
				if (currentCashRegister != value)
				{
					currentCashRegister = value;
				}
			}
		}

		public BusinessUnit CurrentBusinessUnit { get; set; }

		public Firm CurrentFirm { get; set; }

		private string openedShiftRROName = string.Empty;

		/// <summary>
		/// Null or whitespace disables the register button and stores the placeholder instead, so
		/// after any set the getter returns either a name or the placeholder, never an empty
		/// string; it updates the view model taken from ServiceLocator, not the MainWindowViewModel
		/// property.
		/// </summary>
		public string OpenedShiftRRONmae
		{
			get
			{
				return openedShiftRROName;
			}
			set
			{
				string openedTxt = value;
				var vm = ServiceLocator.Get<MainWindowViewModel>();
				if (string.IsNullOrWhiteSpace(value))
				{
					vm.RROButtonEnabled = false;
					openedTxt = SHIFT_DONOT_OPENED;
				}
				else
				{
					vm.RROButtonEnabled = true;

				}

				vm.RRONameMessage = openedTxt;
				openedShiftRROName = openedTxt;
			}
		}

		/// <summary>
		/// Fallback returned by MainWindowViewModel while no main window exists.
		/// </summary>
		private MainWindowViewModel emptyMainWnd = new MainWindowViewModel();

		public MainHelper()
		{
			UserID = string.Empty;
			shiftEngine = ServiceLocator.Get<IShiftEngine>();
			rroEngine = ServiceLocator.Get<IRroEngine>();
			businessUnitEngine = ServiceLocator.Get<IBusinessUnitEngine>();
			firmEngine = ServiceLocator.Get<IFirmEngine>();
			// Set on the field rather than through the setter, so building the singleton touches
			// no main window view model.
			openedShiftRROName = MainHelper.SHIFT_DONOT_OPENED;
			CurrentUser = new User() { FIO = "System" };
		}

		/// <summary>
		/// Looks the certificate up by serial number and returns the first match's user id, or an
		/// empty string when none is stored.
		/// </summary>
		public string GetUsrByCert(CertKeyPair currentCert)
		{
			List<Certificate> list = ServiceLocator.Get<CertificateEngine>().FindCertBySerialNumber(currentCert.CertInfo.serialNumber);
			if ((list != null) && (list.Count > 0))
			{
				return list[0].UserID;
			}
			return string.Empty;
		}

		internal string CreateUserByCert(CertKeyPair _currentCert)
		{
			UserEngine userEngine = ServiceLocator.Get<UserEngine>();
			// The user key is DRFO, or EDRPOU when DRFO is empty and EDRPOU is not; for example
			// DRFO "" with EDRPOU "X" gives "X", and DRFO "Y" gives "Y" regardless of EDRPOU.
			string userDrfo = (string.IsNullOrEmpty(_currentCert.CertInfo.DRFO) && !string.IsNullOrEmpty(_currentCert.CertInfo.EDRPOU)) ? _currentCert.CertInfo.EDRPOU : _currentCert.CertInfo.DRFO;
			User usrByDrfo = userEngine.GetUsersByDRFO(userDrfo);
			// An existing user with that key only gets the certificate linked; otherwise a new
			// user is inserted with ID and DRFO both set to the key.
			if (usrByDrfo != null)
			{
				CreateCertForUser(_currentCert, usrByDrfo.ID);
				return usrByDrfo.ID;
			}
			string str = DataHelper.FormUserName(_currentCert.CertInfo.Name, _currentCert.CertInfo.Type, _currentCert.CertInfo.Surname, _currentCert.CertInfo.GivenName, _currentCert.CertInfo.EDDRU, _currentCert.CertInfo.EDRPOU, _currentCert.CertInfo.UserSerialNumber, _currentCert.CertInfo.Title);
			User user1 = new User
			{
				FIO = TextUtil.GenerateFIO(str),
				ID = userDrfo,
				Comment = "",
				Email = _currentCert.CertInfo.Email,
				Login = _currentCert.CertInfo.Name,
				DRFO = userDrfo,
				Passport = "",
				PhoneNumber = _currentCert.CertInfo.Tel
			};
			userEngine.InsertRecord(user1);
			CreateCertForUser(_currentCert, user1.ID);
			return user1.ID;
		}

		/// <summary>
		/// Does nothing when a certificate with the same serial number is already stored, so
		/// repeated sign-ins with one certificate add no duplicates.
		/// </summary>
		internal void CreateCertForUser(CertKeyPair _currentCert, string userID)
		{
			CertificateEngine certificateEngine = ServiceLocator.Get<CertificateEngine>();
			string subjectKeyIdentifier = _currentCert.CertInfo.subjectKeyIdentifier;
			List<Certificate> list = certificateEngine.FindCertBySerialNumber(_currentCert.CertInfo.serialNumber);
			if ((list == null) || (list.Count <= 0))
			{
				Certificate cert = new Certificate
				{
					UserID = userID,
					CertKey = subjectKeyIdentifier,
					SerialNumber = _currentCert.CertInfo.serialNumber,
					EDRPOU = _currentCert.CertInfo.EDRPOU,
					DRFO = _currentCert.CertInfo.DRFO,
					Name = _currentCert.CertInfo.Name,
					Surname = _currentCert.CertInfo.Surname,
					GivenName = _currentCert.CertInfo.GivenName,
					Title = _currentCert.CertInfo.Title,
					EndDate = new DateTime?(_currentCert.CertInfo.GetDateEnd),
					StartDate = new DateTime?(_currentCert.CertInfo.GetDateBeg)
				};
				certificateEngine.InsertRecord(cert);
			}
		}

		/// <summary>
		/// noQuery skips the confirmation; the view switches to the shop list only when the close
		/// succeeds.
		/// </summary>
		internal void RequestToCloseShift(bool noQuery = false)
		{
			MessageBoxResult messageBoxResult = MessageBoxResult.None;
			if (!noQuery)
			{
				messageBoxResult = LANLARELMessageBox.ShowYesNo("Увага!\nПісля формування та реєстрації Z-звіту\nзміна буде закрита.", string.Empty, "Продовжити", "Відмінити", MessageBoxImage.Question);
			}
			if ((messageBoxResult == MessageBoxResult.Yes || noQuery) && CloseOpenedShift())
			{
				UCListOfShops ucListOfShops = ServiceLocator.Get<UCListOfShops>();
				this.MainWindowViewModel.CurrentViewModel = ucListOfShops;
			}
		}

		internal bool CloseOpenedShift()
		{
			bool result = false;
			try
			{
				if (OpenedShift != null)
				{
					long num = LANLARELApi.CurrentRegister?.RRO?.NumFiscal ?? 0L;
					Report report = null;
					if (!OpenedShift.IsOpened)
					{
						LANLARELMessageBox.Show("Спроба закрити зміну, коли зміна вже закрита.", "", MessageBoxButton.OK, MessageBoxImage.Hand);
					}
					// With no register view model yet and the register online, it fetches the
					// register state, restores lost operations for the shift and builds the view
					// model so the service output below can run.
					if (OpenedShift.IsOpened && CurrentCashRegister == null && num != 0L && !LANLARELApi.CurrentRegister.OfflineMode)
					{
						CmdCashRegisterStateResp rroState = LANLARELApi.GetRROState(num);
						MainData.GetLostOprByShift(num, rroState, false, null);
						if (LANLARELApi.CurrentRegister.RRO != null)
						{
							CurrentCashRegister = new RROViewModel(LANLARELApi.CurrentRegister.RRO.info);
						}
					}
					// The unsent service receipt is captured before the service output so the
					// check after it can tell whether that output sent it.
					Receipt receipt = MainData.CheckNoSendLastReceiptServiceInputOutput();
					// A failed service output aborts the close; the warning appears only when the
					// register still reports the shift as opened.
					if (CurrentCashRegister != null && !MainData.ServiceOutput(CurrentCashRegister, false))
					{
						if (LANLARELApi.CurrentRegister?.RROState?.ShiftState == ShiftState.Opened)
						{
							LANLARELMessageBox.ShowOK("Увага! Зміну не закрито. Необхідно здійснити службову видачу.");
						}
						return false;
					}
					if (receipt != null && MainData.CheckNoSendLastReceiptServiceInputOutput() == null)
					{
						MainData.ServiceOutput(CurrentCashRegister, false);
					}
					// Guid.Empty is passed when the register holds no database shift id.
					Guid shiftId = LANLARELApi.CurrentRegister?.DbShiftId ?? Guid.Empty;
					result = MainData.CloseShift(shiftId, out report);
					// On success the Z-report is shown for printing, then the session state for
					// this fiscal number and shift is reset.
					if (result)
					{
						ServiceLocator.Get<IWindowDialogService>().ShowDialog("", new DocumentForPrintViewModel(new ReportViewModel(report)));
						ResetCashRegisterState(num, shiftId);
					}
					return result;
				}
				// No loaded shift: only a message is shown and false is returned.
				LANLARELMessageBox.Show("Спроба закрити зміну, коли відкритої зміни не виявлено.", App.UVAGA_MESSAGE, MessageBoxButton.OK, MessageBoxImage.Hand);

			}
			finally
			{
				// Temporary operation info is cleared on every path, including the early return
				// after a failed service output.
				MainData.ClearOprTmpInfo(false);
			}
			return result;
		}

		/// <summary>
		/// Matches the ShiftClosed handler signature; calls for another shift id, or while no shift
		/// is loaded, return without changes.
		/// </summary>
		public void ResetCashRegisterState(long fiscalNum, Guid shiftID)
		{
			Shift shift = OpenedShift;
			if (((shift != null) ? new Guid?(shift.ID) : null) != shiftID)
			{
				return;
			}
			OpenedShift = null;
			CurrentBusinessUnit = null;
			// The tax-service state is refreshed only for a positive fiscal number on an online
			// register.
			if (fiscalNum > 0L && !LANLARELApi.CurrentRegister.OfflineMode)
			{
				LANLARELApi.GetRRODFSState(fiscalNum, true, null, null);
			}
			// View-model and timer cleanup is routed through RunSafeMetodInMainProc; assigning
			// null to the name property shows the placeholder and disables the register button.
			MainData.RunSafeMetodInMainProc(delegate
			{
				CurrentCashRegister?.Reset();
				CurrentCashRegister = null;
				OpenedShiftRRONmae = null;
				Timers.ShiftDurationChecker shiftDurationChecker = this.shiftDurationChecker;
				if (shiftDurationChecker != null)
				{
					shiftDurationChecker.Stop();
				}
			}, false);
		}

		internal bool OpenNewShift(decimal InputMoney, long rroID)
		{
			bool result = false;
			Guid shiftId = Guid.Empty;
			if (MainData.OpenShift(rroID, MainData.LoginData.UserId, ref shiftId))
			{
				// Order matters: OpenCashRegister creates the view model whose BusinessUnitID is
				// read next, and the firm lookup needs that business unit.
				OpenedShift = shiftEngine.GetRecord(shiftId);
				OpenCashRegister();
				CurrentBusinessUnit = businessUnitEngine.GetBusinessUnit(CurrentCashRegister.BusinessUnitID);
				CurrentFirm = firmEngine.GetRecord(CurrentBusinessUnit.FirmID);
				InitDurationChecker(OpenedShift.DateBeg);
				UpdateRRONameForOpenedShift(rroID);
				result = true;
			}
			return result;
		}

		internal bool OpenExistingShift(Shift sh, string userID)
		{
			Guid shiftId = sh.ID;
			// A NoAcc error does not stop opening; any other failure returns false.
			if (!MainData.OpenShift(LANLARELApi.CurrentRegister.RRO.NumFiscal, userID, ref shiftId) && MainData.LastError.State != ErrorStt.NoAcc)
			{
				return false;
			}
			// With NoAcc, the database shift id is taken from Store's last shift for this fiscal
			// number.
			if (MainData.LastError.State == ErrorStt.NoAcc)
			{
				bool offlineLastShift;
				LANLARELApi.CurrentRegister.DbShiftId = Store.GetLastShiftId(LANLARELApi.CurrentRegister.RRO.NumFiscal, out offlineLastShift,true);
			}
			OpenedShift = sh;
			UpdateRRONameForOpenedShift(sh.RROID);
			InitDurationChecker(sh.DateBeg);
			// The shop list refreshes its register shift status after the shift becomes current.
			ServiceLocator.Get<UCListOfShops>().UpdateRroShiftStatus(0);
			return true;
		}

		/// <summary>
		/// Any running checker is stopped first; a null start date leaves no checker running.
		/// </summary>
		public void InitDurationChecker(DateTime? dateTime)
		{
			if (shiftDurationChecker != null)
			{
				shiftDurationChecker.Stop();
			}
			if (!dateTime.HasValue)
			{
				return;
			}
			shiftDurationChecker = new Timers.ShiftDurationChecker();
			shiftDurationChecker.Start(dateTime.Value);
		}

		/// <summary>
		/// A missing register record throws; a blank name falls back to the literal register label.
		/// </summary>
		internal void UpdateRRONameForOpenedShift(long rroID)
		{
			Rro record = rroEngine.GetRecord(rroID);
			if (record == null)
			{
				throw new Exception("Не вдалося отримати назву каси при відкритті зміни");
			}
			string text = record.Name;
			if (string.IsNullOrWhiteSpace(text))
			{
				text = "ПРРО";
			}
			OpenedShiftRRONmae = text;
		}

		internal void LookForOpenedShift()
		{
			// The opened shift is found by UserID, so UserID must be set before this call; then
			// the same order as in OpenNewShift applies.
			OpenedShift = shiftEngine.GetOpenedShiftByUser(UserID);
			if (IsShiftOpened)
			{
				OpenCashRegister();
				CurrentBusinessUnit = businessUnitEngine.GetBusinessUnit(CurrentCashRegister.BusinessUnitID);
				CurrentFirm = firmEngine.GetRecord(CurrentBusinessUnit.FirmID);
				UpdateRRONameForOpenedShift(OpenedShift.RROID);
				return;
			}
			OpenedShiftRRONmae = null;
		}

		/// <summary>
		/// Built from the login data's RRO; subscribing ResetCashRegisterState to ShiftClosed lets
		/// a shift closed by the register reset this session state.
		/// </summary>
		public void OpenCashRegister()
		{
			CurrentCashRegister = new RROViewModel(MainData.LoginData.RRO.info);
			CurrentCashRegister.Open();
			CurrentCashRegister.SubscribeToModel();
			LANLARELApi.CurrentRegister.RRO.ShiftClosed += ResetCashRegisterState;
		}

		/// <summary>
		/// True only when both the argument and the loaded shift exist and their ids are equal; a
		/// null argument gives false, and IsOpened is not checked.
		/// </summary>
		public bool CheckIfShiftOpened(Guid? shifID)
		{
			Guid? shiftId = shifID;
			if (shiftId != null)
			{
				Shift shift = openedShift;
				Guid? guid = (shift != null) ? new Guid?(shift.ID) : null;
				Guid? guid2 = shiftId;
				if ((guid.GetValueOrDefault() == guid2.GetValueOrDefault()) && (guid != null == (guid2 != null)))
				{
					return true;
				}
			}
			return false;
		}

		public void CloseMainWindowWithoutAsking()
		{
			try
			{
				if (Application.Current.MainWindow is MainWindow mainWindow)
				{
					// Each open WindowDialog is closed in its own try, so one failing dialog does
					// not stop the rest or the main window.
					IEnumerable<WindowDialog> enumerable = Application.Current.Windows?.OfType<WindowDialog>();
					if (enumerable != null)
					{
						foreach (WindowDialog window in enumerable)
						{
							try
							{
								window.Close();
							}
							catch (Exception e)
							{
								Logger.LogException(e);
							}
						}
					}

					// The logout flag is set before Close so the main window's closing logic can
					// tell this close apart.
					mainWindow.logout = true;
					mainWindow.Close();
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
			}
		}

		public void SetWaitState(bool waitEnable, string message = null)
		{
			ServiceLocator.Get<MainWindow>().SetWaitState(waitEnable, message);
		}

		/// <summary>
		/// Captured lazily only when read on managed thread 1 while that thread's context is a
		/// DispatcherSynchronizationContext, matched by its type name text; otherwise it stays null
		/// until assigned.
		/// </summary>
		public SynchronizationContext UiContext
		{
			get
			{
				if (this.uiContext == null)
				{
					if (Thread.CurrentThread.ManagedThreadId == 1)
					{
						if (SynchronizationContext.Current != null)
						{
							if (SynchronizationContext.Current.ToString().Contains("DispatcherSynchronizationContext"))
							{
								this.uiContext = SynchronizationContext.Current;
							}
						}
					}
				}
				return this.uiContext;
			}
			set
			{
				this.uiContext = value;
			}
		}

		/// <summary>
		/// Reads the field, not UiContext, so the context must already be captured or assigned, or
		/// BaseMessageException is thrown; Post queues the action and returns at once.
		/// </summary>
		public void Post(Action a)
		{
			if (this.uiContext == null)
			{
				throw new BaseMessageException("Головне вікно ще не запускалося, відсутній контекст UI потоку.");
			}
			this.uiContext.Post(new SendOrPostCallback(UpdateUI), a);
		}

		/// <summary>
		/// Same precondition as Post, but blocks the caller until the action has run on the UI
		/// thread.
		/// </summary>
		public void Send(Action a)
		{
			if (this.uiContext == null)
			{
				throw new BaseMessageException("Головне вікно ще не запускалося, відсутній контекст UI потоку.");
			}
			this.uiContext.Send(new SendOrPostCallback(UpdateUI), a);
		}

		/// <summary>
		/// Unwraps the callback state; anything that is not an Action is ignored.
		/// </summary>
		private void UpdateUI(object state)
		{
			if (state is Action)
			{
				(state as Action).Invoke();
			}
		}




	}
}
