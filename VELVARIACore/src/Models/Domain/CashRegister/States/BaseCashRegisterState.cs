/*
 * Provides the shared behaviour of the cash register states. Each state wraps one RROState and a
 * context, and every transition assigns a new state object to context.State instead of changing
 * the current one. The capability flags default to false, so a subclass enables an action by
 * overriding its flag, and the public Change methods silently do nothing while their flag is off.
 * EmptyState, the starting point, only allows changing the document.
 */
using VELVARIA.Core.Exceptions;
using System;

namespace VELVARIA.Core.Models.Domain.CashRegister.States
{
	/// <summary>
	/// Браздовий клас для станів ПРРО
	/// </summary>
	public abstract class BaseCashRegisterState : ICashRegisterState, IEquatable<ICashRegisterState>
    {
        protected readonly ICashRegisterContext context;
        /// <summary>
        /// Set only in the constructor; Operation, PaymentMethod, DocType and PaymentOrder all read
        /// through it.
        /// </summary>
        protected readonly RROState compositeState;

        public BaseCashRegisterState(ICashRegisterContext context, RROState state)
        {
            this.context = context;
            compositeState = state;
        }

        /// <summary>
        /// Операция чека
        /// </summary>
        public CashRegisterState Operation => compositeState.Operation;

        /// <summary>
        /// Способ оплаты выбранный
        /// </summary>
        public PaymentStatus PaymentMethod => compositeState.Method;

        /// <summary>
        /// Тип документа
        /// </summary>
        public CashRegisterDocType DocType => compositeState.DocType;

        /// <summary>
        /// Порядок оплаты (ПоРО) - важный параметр для создания и фискализации продажи с предоплатой
        /// </summary>
        public PaymentOrder PaymentOrder => compositeState.Order;

        public RROState CompositeState => compositeState;

        public virtual bool CanChangeDocument => false;

        public virtual bool CanPay => false;

        public virtual bool CanEdit => false;

        public virtual bool CanFiscalize => false;

        public virtual bool CanCancel => false;

        /// <summary>
        /// Follows CanCancel unless a subclass overrides it, so by default a state that can be
        /// cancelled can also be postponed.
        /// </summary>
        public virtual bool CanPostpone => CanCancel;

        public bool IsEmpty => Operation == CashRegisterState.Empty;

        /// <summary>
        /// Does nothing here; subclasses that need a reset override it and can call the protected
        /// Reset to return to EmptyState.
        /// </summary>
        public virtual void ResetCashRegister()
        {
        }

        public void ChangeDocumentType(CashRegisterDocType docType)
        {
            if (!CanChangeDocument)
                return;
            PrepareDocument(docType);
        }

        /// <summary>
        /// Requires CanPay. The new PaymentState has operation BeforePay, keeps the document type
        /// and payment order, and swaps in only the chosen method.
        /// </summary>
        public void ChangePaymentMethod(PaymentStatus paymentMethod)
        {
            if (!CanPay)
                return;
            PreparePayment(paymentMethod);
        }

        /// <summary>
        /// Keeps the current document type but resets the payment method to Undefined, so any
        /// method chosen earlier has to be chosen again after the order changes.
        /// </summary>
        public void ChangePaymentOrder(PaymentOrder paymentOrder)
        {
            if (!CanChangeDocument)
                return;
            var composit = new RROState(CashRegisterState.PrepareReceipt, DocType, PaymentStatus.Undefined, paymentOrder);
            context.State = new PrepareState(context, composit);

        }

        /// <summary>
        /// Sets document type and payment order in one transition, so no intermediate PrepareState
        /// is created as it would be with two separate calls.
        /// </summary>
        public void ChangeDocumentType(CashRegisterDocType docType, PaymentOrder paymentOrder)
        {
            if (!CanChangeDocument)
                return;
            var composit = new RROState(CashRegisterState.PrepareReceipt, docType, PaymentStatus.Undefined, paymentOrder);
            context.State = new PrepareState(context, composit);
        }

        public virtual void ChangeOperation(CashRegisterState operation)
        {
        }

        public virtual void ChangeOperation(CashRegisterState operation, PaymentStatus paymentMethod)
        {
        }

        /// <summary>
        /// Two states are equal when their composite states match in all four fields, whatever
        /// their concrete state classes are.
        /// </summary>
        public bool Equals(ICashRegisterState other)
        {
            if (other == null)
                return false;
            return CompositeState.Equals(other.CompositeState);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ICashRegisterState state))
                return false;
            return Equals(state);
        }

        private void PreparePayment(PaymentStatus paymentMethod)
        {
            var composit = new RROState(CashRegisterState.BeforePay, compositeState.DocType, paymentMethod, PaymentOrder);
            context.State = new PaymentState(context, composit);
        }

        private void PrepareDocument(CashRegisterDocType docType)
        {
            var composit = new RROState(CashRegisterState.PrepareReceipt, docType, PaymentStatus.Undefined, PaymentOrder);
            context.State = new PrepareState(context, composit);
        }

        protected void Reset()
        {
            context.State = new EmptyState(context);
        }
    }

	/// <summary>
	/// Стан з пустим чеком
	/// </summary>
	public class EmptyState : BaseCashRegisterState
    {
        /// <summary>
        /// Always starts from operation Empty, no document type, an undefined method and the Sales
        /// order, the same values RROState.CreateEmptyState produces.
        /// </summary>
        public EmptyState(ICashRegisterContext context)
            : base(context, new RROState(CashRegisterState.Empty, CashRegisterDocType.None, PaymentStatus.Undefined, PaymentOrder.Sales))
        {
        }

        public override bool CanChangeDocument => true;
    }
}
