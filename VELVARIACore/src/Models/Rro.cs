using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Ninject;
using VELVARIA.Core.DataAccess.Interfaces;
using JsonIgnore = Newtonsoft.Json.JsonIgnoreAttribute;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.LANLAREL;
using SQLite;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Register of cash registers
    /// </summary>
    public class Rro : ModelWithLong
    {
        #region Private Fields

        /// <summary>
        /// Cached business unit name. When null, BuName looks the name up each time and does not
        /// store the result.
        /// </summary>
        private string buName;

        #endregion

        #region Properties

        /// <summary>
        /// Uniq identifier of business unit 
        /// </summary>
        public Int64 BusinessUnitID { get; set; }

        /// <summary>
        /// User defined name of cash register
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Local number of cash register
        /// </summary>
        public long LocalNumber { get; set; }

        /// <summary>
        /// Factory number of cash register - this is ID of cash register
        /// </summary>
        [Ignore]
        public long FiscalNumber
        {
            // The fiscal number is the primary key, so changing it changes the record's identity.
            get { return ID; }
            set { ID = value; }
        }

        /// <summary>
        /// Registration date inside of Cash Register
        /// </summary>
        /// <remarks>
        /// Registration date of cash register. Fiscal number is assigned at that moment.
        /// </remarks>
        public DateTime RegisterDate { get; set; }

        /// <summary>
        /// Counter of issued solid and return checks in shift
        /// </summary>
        public Int32 ReceiptCount { get; set; }

        /// <summary>
        /// Counter of issued postponed solid and return checks in shift
        /// </summary>
        public Int32 PostponedReceiptCount { get; set; }

        /// <summary>
        /// Sum of service deposits in shift, grn
        /// </summary>
        public decimal ServiceInputedMoney { get; set; }

        /// <summary>
        /// Sum of service outputs in shift, grn
        /// </summary>
        public decimal ServiceOutputedMoney { get; set; }

        /// <summary>
        /// Amount in drawer, grn
        /// </summary>
        public decimal CashAmount { get; set; }

        /// <summary>
        /// Type of model in terms of VAT programming
        /// </summary>
        public Int32 TypeID { get; set; }

        /// <summary>
        /// Mode of the model
        /// </summary>
        public CashRegisterModeType Mode { get; set; }

        /// <summary>
        /// CurrentState - режим работы модуля
        /// State of the cash register
        /// </summary>
        public CashRegisterState CurrentState { get; set; }

        /// <summary>
        /// Doc type for current state
        /// </summary>
        public CashRegisterDocType DocType { get; set; }

        /// <summary>
        /// Payment type of for currentState
        /// </summary>
        public PaymentStatus PaymentMethod { get; set; }

        /// <summary>
        /// Type of for currentState (pre or post)
        /// </summary>
        public PaymentOrder PaymentOrder { get; set; }

        /// <summary>
        /// Current receipt id. Use for unpostponed receipts continue.
        /// </summary>
        public Guid? CurrentReceiptID { get; set; }

        /// <summary>
        /// Flag of the shift
        /// </summary>
        public bool IsOpened { get; set; }

        /// <summary>
        /// Automatic closing
        /// </summary>
        public bool AutoClosing { get; set; }

        /// <summary>
        /// Id 0 stands for the "all registers" choice in selectors.
        /// </summary>
        [Ignore]
        public string DisplaySelection
        {
            get
            {
                if (ID == 0)
                    return "Всі";

                return FiscalNumber.ToString();
            }
        }

        public bool PriceCanModify { get; set; }

        public bool ReturnCanModify { get; set; }

        /// <summary>
        ///  Serialized xml with preferences 
        /// </summary>
        public string Settings { get; set; }

        /// <summary>
        /// Flag of the test mode
        /// </summary>
        public bool TestMode { get; set; }
        
        /// <summary>
        /// Users allowed on this register. It is not stored in this table.
        /// </summary>
        [Ignore]
        public List<RroUser> AllowedUsers { get; set; }

		#region Complex check types

		/// <summary>
		/// This field is out in RROGet, RROSet. It does not modified in BD.
		/// </summary>
		[Ignore]
            public CmdCashRegisterStateResp StateResponse { get; set; }
  

		#endregion

		#endregion

        #region Methods

        /// <summary>
        /// Copies operation, document type, payment method and order from the state snapshot. The
        /// state must not be null.
        /// </summary>
        public void SetState(RROState state)
        {
            CurrentState = state.Operation;
            DocType = state.DocType;
            PaymentMethod = state.Method;
            PaymentOrder = state.Order;
        }

        /// <summary>
        /// Short label: "ФН" followed by the fiscal number.
        /// </summary>
        public override string ToString()
        {
            return $"ФН {FiscalNumber}";
        }

		#endregion

        #region Ctors


        /// <summary>
        /// The explicitly set name wins. With no business unit (id 0) the result is empty.
        /// Otherwise the name is resolved through the service locator on each read, which can
        /// return null.
        /// </summary>
        [Ignore, JsonIgnore]
        public  string BuName {
            get
            {
                if (buName == null)
                {
                    if (BusinessUnitID == 0)
                        return string.Empty;
                    
                    var bu = ServiceLocator.Get<IBusinessUnitEngine>().GetBusinessUnit(BusinessUnitID);
                    return bu?.Name;
                }
                return buName;
            }
            set { buName = value; }
        }
        public Rro()
		{
		}

        /// <summary>
        /// Copy constructor. A null source leaves a default instance. AllowedUsers, StateResponse
        /// and the cached business unit name are not copied.
        /// </summary>
        public Rro(Rro rro)
        {
            if (rro == null)
                return;
             
            ID = rro.ID;
            BusinessUnitID = rro.BusinessUnitID;
            Name = rro.Name;
            LocalNumber = rro.LocalNumber;
            RegisterDate = rro.RegisterDate;
            ReceiptCount = rro.ReceiptCount;
            PostponedReceiptCount = rro.PostponedReceiptCount;
            ServiceInputedMoney = rro.ServiceInputedMoney;
            ServiceOutputedMoney = rro.ServiceOutputedMoney;
            CashAmount = rro.CashAmount;
            TypeID = rro.TypeID;
            Mode = rro.Mode;
            CurrentState = rro.CurrentState;
            DocType = rro.DocType;
            PaymentMethod = rro.PaymentMethod;
            PaymentOrder = rro.PaymentOrder;
            CurrentReceiptID = rro.CurrentReceiptID;
            IsOpened = rro.IsOpened;
            AutoClosing = rro.AutoClosing;
            PriceCanModify = rro.PriceCanModify;
            ReturnCanModify = rro.ReturnCanModify;
            Settings = rro.Settings;
            TestMode = rro.TestMode;
        }
        #endregion
    }
}
