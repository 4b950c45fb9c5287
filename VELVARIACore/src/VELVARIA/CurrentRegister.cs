using VELVARIA.LANLAREL;
using VELVARIA.Core.DataAccess;
using System;
using Ninject;

namespace VELVARIA
{
    public class CurrentRegister
    {
        ///<summary>
        /// <para>Номер підприємства.</para>
        ///</summary>
        public long FirmId { get; set; }

        ///<summary>
        /// <para>Ознака головного касира.</para>
        ///</summary>
        public bool IsChiefCashier { get; set; }

        ///<summary>
        /// <para>Об’єкт оподаткування.</para>
        ///</summary>
        public TaxObjectItem TaxItem { get; set; }

        ///<summary>
        /// <para>Назва мітки об’єкту оподаткування обраного зі списку.</para>
        ///</summary>
        public string SingleTaxProperty { get; set; } = string.Empty;

        ///<summary>
        /// <para>Об’єкти оподаткування.</para>
        ///</summary>
        public TaxObjectItem[] TaxObjectItems;

        /// <summary>
        /// <para>Ідентифікатор зміни звітного періоду. (Ідентифікатор для бази даних)</para>
        /// </summary>
        public Guid DbShiftId
        {
            get
            {
                // Guid.Empty means "not loaded". If the store also returns Guid.Empty, the lookup
                // repeats on every read.
                if (_dbShiftId == Guid.Empty && RRO != null)
                {
                    _dbShiftId = Store.GetLastShiftId(RRO.NumFiscal);
                }

                return _dbShiftId;
            }
            set
            {
                _dbShiftId = value;
            }
        }

        private Guid _dbShiftId = Guid.Empty;

        ///<summary>
        ///<para>Поточний реєстратор розрахункових операцій</para>
        ///</summary>
        public TransactionsRegistrarItem RRO
        {
            get { return _rro; }
            set
            {
                // Swapping to a register with a different fiscal number drops the cached state,
                // check number and offline check UID so they reload for the new register. The
                // shift id is kept, as callers set it before the register. Keeping the same
                // fiscal number keeps the cache.
                if (_rro?.NumFiscal != value?.NumFiscal)
                {
                    _state = null;
                    _docNumToCheck = 0;
                    _beginOfflineCheckUID = null;
                }
                _rro = value;
            }
        }
        /// <summary>
        /// The register starts non-null, so the state getters use the store from the start.
        /// </summary>
        private TransactionsRegistrarItem _rro = new TransactionsRegistrarItem();

        ///<summary>
        /// <para>Результат виконання останньої команди CmdCashRegisterState</para>
        ///</summary>
        public CmdCashRegisterStateResp RROState
        {
            get
            {
                if (_state != null)
                {
                    return _state;
                }

                if (RRO == null)
                {
                    _state = new CmdCashRegisterStateResp();
                    return _state;
                }

                // The state is read from the store once per register and then cached. A missing
                // entry falls back to an empty response, so this getter never returns null.
                _state = Store.GetRROState(RRO.NumFiscal);
                if (_state == null)
                {
                    _state = new CmdCashRegisterStateResp();
                }

                return _state;
            }
            set
            {
                _state = value;
                // Assigning null only clears the cache and writes nothing. The next read loads the
                // state from the store again.
                if (_state != null && RRO != null)
                {
                    Store.SetRROState(RRO.NumFiscal, _state);
                }
            }
        }
        private CmdCashRegisterStateResp _state;

        ///<summary>
        /// Можливість обрати підприємтво
        ///</summary>
        public bool CanSelectFirm { get; set; } = true;

        ///<summary>
        /// <para>Ознака автономного режиму роботи</para>
        ///</summary>
        public bool OfflineMode
        {
            get { return _offlineMode; }
            set
            {
                _offlineMode = value;
            }
        }
        private bool _offlineMode = false;

        ///<summary>
        /// Перехід в автономний режим недоступний
        ///</summary>
        public bool CannotSwitchToOffline { get; set; } = false;

        ///<summary>
        /// <para>UID чека з якого розпочалась перевірка заблокованої на ПРРО автономної офлайн сесії</para>
        ///</summary>
        public Guid? BeginOfflineCheckUID
        {
            get
            {
                // This checks the _state field, not RROState, so it never triggers a state load.
                // Before the state is loaded it returns null without a lookup. A null result from
                // the store is looked up again on every read.
                if (_beginOfflineCheckUID == null && _state != null)
                {
                    _beginOfflineCheckUID = Store.GetUIDToBeginOfflineCheck(_state.OfflineSessionId);
                }
                return _beginOfflineCheckUID;
            }
            set
            {
                _beginOfflineCheckUID = value;
            }
        }
        private Guid? _beginOfflineCheckUID;

        ///<summary>
        /// <para>Номер чека асинхронної перевірки</para>
        ///</summary>
        public long DocNumToCheck
        {
            get
            {
                // Zero means "not loaded", so a stored value of zero is requested again on each
                // read. Reading RROState here may load the state from the store first.
                if (_docNumToCheck == 0 && RROState != null)
                {
                    _docNumToCheck = Store.GetDocNumToCheck(RROState.OfflineSessionId);
                }
                return _docNumToCheck;
            }
            set
            {
                _docNumToCheck = value;
                // RROState never returns null, so the number is always persisted under the current
                // offline session id.
                if (RROState != null)
                {
                    Store.SetDocNumToCheck(RROState.OfflineSessionId, _docNumToCheck);
                }
            }
        }
        private long _docNumToCheck = 0;

        ///<summary>
        /// <para>Встановіть статус зміни</para>
        ///</summary>
        public void ChangeShiftStt(ShiftState stt)
        {
            // This does nothing until the state has been loaded or assigned, because it
            // deliberately avoids loading it.
            if (_state != null)
            {
                _state.ShiftState = stt;
                if (RRO != null)
                {
                    Store.SetRROState(RRO.NumFiscal, _state);
                }
            }
        }
    }
}
