/*
 * Declares the register state object. It exposes read-only operation, payment method, document
 * type, payment order and a composite state, plus flags for which actions the current state
 * allows. Change methods move it to new values, and ResetCashRegister resets it. Because it
 * implements IEquatable, states can be compared with each other.
 */
using System;

namespace VELVARIA.Core.Models.Domain.CashRegister
{
    public interface ICashRegisterState : IEquatable<ICashRegisterState>
    {
        CashRegisterState Operation { get; }
        PaymentStatus PaymentMethod { get; }

        CashRegisterDocType DocType { get; }
        PaymentOrder PaymentOrder { get; }
        RROState CompositeState { get; }

        bool CanChangeDocument { get; }
        bool CanPay { get; }
        bool CanEdit { get; }
        bool CanFiscalize { get; }
        bool CanCancel { get; }
        bool CanPostpone { get; }
        bool IsEmpty { get; }

        void ChangePaymentMethod(PaymentStatus paymentMethod);
        void ChangeDocumentType(CashRegisterDocType docType);
        void ChangeDocumentType(CashRegisterDocType docType, PaymentOrder paymentOrder);
        void ChangePaymentOrder(PaymentOrder paymentOrder);
        void ChangeOperation(CashRegisterState operation);
        void ChangeOperation(CashRegisterState operation, PaymentStatus paymentMethod);
        void ResetCashRegister();
    }
}
