using VELVARIA.Core.Exceptions;
using System;

namespace VELVARIA.Core.Models.Domain.CashRegister
{
	/// <summary>
	/// Комбинированное состояние RRO
	/// В приоритете состояние - при нулевом состоянии смотрим документ
	/// </summary>
	public class RROState : IEquatable<RROState>
	{
		public RROState(CashRegisterState operation, CashRegisterDocType docType, PaymentStatus method, PaymentOrder order)
		{
			Operation = operation;
			DocType = docType;
			Method = method;
			Order = order;
		}

		/// <summary>
		/// Операция - и обязательный параметр - для создания документа и для проведения документа, есть еще Empty для состояния перед началом
		/// </summary>
		public CashRegisterState Operation { get; }

		/// <summary>
		/// Тип документа. Не обязательный параметр, но обязательный для фискализации документа
		/// </summary>
		public CashRegisterDocType DocType { get; }

		/// <summary>
		/// Тип оплаты. Не обязательный параметр, но обязательный для фискализации документа
		/// </summary>
		public PaymentStatus Method { get; }

		/// <summary>
		/// Порядок оплаты (ПоРО). Не обязательный параметр, но обязательный для фискализации документа
		/// </summary>
		public PaymentOrder Order { get; }

		/// <summary>
		/// Matches the state that EmptyState builds.
		/// </summary>
		public static RROState CreateEmptyState() => new RROState(CashRegisterState.Empty, CashRegisterDocType.None, PaymentStatus.Undefined, PaymentOrder.Sales);

		public override bool Equals(object obj)
		{
			return Equals(obj as RROState);
		}

		/// <summary>
		/// Compares all four parts by value. GetHashCode is not overridden, so equal states may
		/// hash differently.
		/// </summary>
		public bool Equals(RROState other)
		{
			return other != null &&
				   Operation == other.Operation &&
				   DocType == other.DocType &&
				   Method == other.Method &&
				   Order == other.Order;
		}
	}
}
