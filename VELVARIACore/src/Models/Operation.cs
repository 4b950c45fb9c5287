using Newtonsoft.Json;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models.Domain.Discounts;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.ComponentModel.DataAnnotations;

namespace VELVARIA.Core.Models {
    /// <summary>
    /// Представляет товарную позицию (товарную операцию) в документе
    /// </summary>
    public class Operation : ModelWithGUID {
        private Decimal? quantity;
        private Decimal? customDiscount;
        private Decimal? discountSum;
        private Goods currentUnit;
        private Decimal? unitPrice;

        /// <summary>
        /// Вызывается при перерасчете суммы операции.
        /// Используется для обновления нужных данных операции
        /// при перерасчете
        /// </summary>
        public event Action PositionRecalced;

        /// <summary>
        /// Активируется после удаления операции 
        /// из документа.
        /// Аргумент - Id товара, удаляемого из операции.
        /// </summary>
        public event Action<Guid> RemoveOperation;

        public Operation() {

        }

        /// <summary>
        /// Every created operation gets a fresh ID; the public parameterless constructor leaves ID
        /// and links unset for deserialization and database loading.
        /// </summary>
        private Operation( DocType docType, Guid docID) {
            this.ID = Guid.NewGuid();
            this.DocType = docType;
            this.DocID = docID;
        }

        /// <summary>
        /// The price field matching the receipt direction is set to 0 so RecalcSum does not return
        /// early on a null PriceOut; for a purchase PriceOut stays null and RecalcSum leaves the
        /// sums untouched.
        /// </summary>
        public Operation(Goods unit, DocType docType, Guid docID, Boolean isSale) : this(docType, docID) {
            const int defaultQuantity = 1;
            this.GoodsID = unit.ID;
            this.CurGood = unit;
            if ( isSale) {
                this.PriceOut = 0;
            }
            else {
                this.PriceIn = 0;
            }
            this.Quantity = defaultQuantity;
            this.RecalcSum(false);
        }

        [JsonProperty("doctype")]
        public DocType DocType { get; set; }

        [JsonProperty("docid")]
        public Guid DocID { get; set; }

        [JsonProperty("goodsid")]
        public Guid? GoodsID { get; set; }

        private Guid? goodsMainID;
        [Ignore, JsonProperty("goodsmainid")]
        public Guid? GoodsMainID {
            // The main goods ID is taken lazily from the current goods on first read, and only
            // while no value was assigned, so an explicitly set or loaded value is never
            // overwritten.
            get {                
                if (this.goodsMainID == null &&
                   CurGood?.MainID != null) {
                    this.goodsMainID = CurGood?.MainID;
                }

                return goodsMainID;
            }
            set => goodsMainID = value;
        }

        [JsonProperty("unitprice")]
        public Decimal? UnitPrice {
            get => unitPrice;
            set {
                SetField(ref unitPrice, value);
            }
        }

        [JsonProperty("pricein")]
        public Decimal? PriceIn { get; set; }

        [JsonProperty("priceout")]
        public Decimal? PriceOut { get; set; }

        [JsonProperty("discountsource")]      
        public DiscountSource? DiscountSource { get; set; }

        [JsonProperty("pwndir")]
        public Boolean? PwnDir { get; set; }

        [JsonProperty("payerpactnum")] 
        public String PayerPactNum { get; set; }

        [JsonProperty("excisestamps")]
        public String ExciseStamps { get; set; }

        [JsonProperty("discountsum")]
        public Decimal? DiscountSum {
            get => this.discountSum;
            set {
                SetField(ref discountSum, value);
            }
        }

        private void ValidateDiscountSum(Decimal discountSum) {            
            if (this.RawPrice < discountSum) {
                throw new System.ComponentModel.DataAnnotations.ValidationException("Знижка не повинна перевищувати суму товара");
            }
        }

        [Ignore]
        [JsonIgnore]
        public Decimal? PartPaySum {
            get => this.PriceOut;
            set {
                if (this.IsPartPayReceipt() == true) {
                    this.PriceOut = value;
                }
            }
        }

        [JsonProperty("lefttopay")]
        public Decimal? LeftToPay { get; set; }

        [JsonProperty("alreadypayed")]
        public Decimal? AlreadyPayed { get; set; }

        [JsonProperty("customdiscountamount")]
        [Range(0.01, 100d, ErrorMessage = "Знижка повина бути у проміжку між 0 та 100 включно")]
        public Decimal? CustomDiscountAmount {
            get => customDiscount;
            set {
                // Setting the same amount as the price-list discount clears the custom amount,
                // so ActualDiscountAmount falls back to the goods discount instead of storing a
                // duplicate; the discount type stays, so RecalcSum still applies it.
                if (value != null) {
                    //Если устанавливается знижка из прайс-листа,
                    //сбрасываем установленную для операции ранее знижку
                    if (this.CurGood?.Discount?.Amount == value) {
                        value = null;
                    }                    
                }

                SetField(ref customDiscount, value);
            }
        }

        private void ValidateDiscountPercents(Decimal percents) {
                this.ValidateProperty(percents, nameof(this.CustomDiscountAmount));
            
        }

        [JsonProperty("customdiscounttype")]
        public DiscountType? CustomDiscountType { get; set; }

        [JsonProperty("comment")]
        public String Comment { get; set; }


        /// <summary>
        /// Колличество товара в операции
        /// </summary>
        [JsonProperty("quantity")]
        [Range(0.001, 10000d)]
        public Decimal? Quantity {
            get => quantity;
            set {
                this.SetField(ref quantity, value);
            }
        }

        public void ValidateQuantity(Decimal value) => this.ValidateProperty(value, nameof(this.Quantity));

        [Ignore]
        [JsonIgnore]
        public Goods CurGood {
            get => this.currentUnit;
            // UnitPrice is filled from the goods price only when it is still null, so a price
            // already loaded or cloned survives a goods reassignment. A null goods value throws
            // here when UnitPrice is null; CloneSale then copies the line's own over the goods'
            // price.
            set {
                this.currentUnit = value;

                if ( this.UnitPrice == null) {
                    this.UnitPrice = this.currentUnit.Price?.Sum;
                }                
            }
        }


        [Ignore]
        [JsonIgnore]
        public Decimal Sum => this.PrepaymentSourceSum +
                              (this.DiscountSum ?? 0);

        [Ignore]
        [JsonIgnore]
        public Decimal SumWithDiscount => this.Sum - (this.DiscountSum ?? 0);

        /// <summary>
        /// Сумма, которую надо провести через кассу
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public Decimal PrepaymentSourceSum => (this.PriceOut ?? 0) +
                                              (this.LeftToPay ?? 0) +
                                              (this.AlreadyPayed ?? 0);

        [Ignore]
        [JsonIgnore]
        //Возвращает Знижку из прайса или же ту, которую установил пользователь
        public DiscountType? ActualDiscountType => this.CustomDiscountType ??
                                                   this.CurGood?.Discount?.Type;

        [Ignore]
        [JsonIgnore]
        public Decimal? ActualDiscountAmount => this.CustomDiscountAmount ??
                                                this.CurGood?.Discount?.Amount;



        [Ignore]
        [JsonIgnore]
        public Decimal DiscountFromPercents {
            get {
                var perc = this.ActualDiscountAmount ?? 0;
                return CalcHelper.CalcSumFromPercents(this.RawPrice, perc);
            }
        }

        [JsonIgnore]
        [Ignore]
        public Decimal RawPrice => (this.UnitPrice * this.Quantity).Value.Round2();

        [JsonIgnore]
        [Ignore]
        /// <summary>
        /// Возвращает сумму операции с учетом направления
        /// операции.
        /// </summary>
        public Decimal RawPriceWithDirection => (this.PwnDir ?? true)
                                                    ? this.RawPrice
                                                    : -this.RawPrice;

        private Receipt _receipt;
        private Boolean? isPartPayReceipt;

        /// <summary>
        /// Проверяет, является ли документ, к которому принадлежит операция,
        /// частичной оплатой
        /// </summary>
        /// <returns></returns>
        public Boolean? IsPartPayReceipt() {
            // The result is cached on first call; if the receipt cannot be loaded the cache holds
            // false and is not re-evaluated unless SetIsPartPayReceiptValue overrides it.
            if ( this.isPartPayReceipt == null) {
                this.isPartPayReceipt = (this.GetCurrentReceipt()?.PartPayType ?? PartPaymentType.None) != PartPaymentType.None;
            }

            return this.isPartPayReceipt;
        }

        public void SetIsPartPayReceiptValue(Boolean value) => this.isPartPayReceipt = value;

        /// <summary>
        /// Получает чек, к которому принадлежит операция
        /// </summary>
        /// <returns></returns>
        public Receipt GetCurrentReceipt() {

            // The receipt is loaded once by DocID through the service locator; lookup failures are
            // logged and the method returns null, and a null result is retried on the next call.
            if ( this._receipt == null) {
                try {
                    var receiptEngine = ServiceLocator.Get<IReceiptEngine>();

                    this._receipt = receiptEngine.GetRecord(this.DocID);
                }
                catch(Exception ex) {
                    Logger.LogError(ex.Message);
                }
            }

            return this._receipt;
        }

        /// <summary>
        /// Устанавливает чек, к которому принадлежит
        /// операция. Если не передать значение, будет
        /// произведена попытка получения документа
        /// по своему свойству DocId
        /// </summary>
        /// <param name="rcp">Чек, к которому принадлежит операция</param>
        public void SetCurentReceipt(Receipt rcp = null) {
            if ( rcp == null && this.DocID != Guid.Empty ) {
                rcp = this.GetCurrentReceipt();
            }

            this._receipt = rcp;
        }

        public void Increment() {
            this.Quantity++;
            this.RecalcSum();
        }

        public void RecalcSum( Boolean isReturn = false,
                      Decimal? startQuantity = null,
                      Decimal? startDiscount = null,
                      Boolean resetStartDiscount = false) {
            // Nothing is recalculated until both prices are set, which is why the constructor
            // assigns PriceOut before calling this.
            if (this.UnitPrice == null || this.PriceOut == null) {
                return;
            }

            // Any prepayment split is discarded on recalculation; SetPrepayment must be called
            // again afterwards.
            this.LeftToPay =
            this.AlreadyPayed = null;

            Decimal raw = this.RawPrice;

            // A percent discount is turned into money first so the branch below works with
            // DiscountSum in both discount types.
            if ( this.CustomDiscountType == DiscountType.Percent) {
                this.DiscountSum = this.DiscountFromPercents;
            }

            if (this.CustomDiscountType != null) {
                //У позицию возврата сумма скидки передается.
                //Посчитать ее заново будет невозможно,
                //откуда брать исходное кол-во товаров
                //и исходную скидку непонятно
                if (isReturn && startQuantity != null) {                    
                    if (resetStartDiscount) {
                        //Когда скидка в процентах, в discountsum
                        //записывается результат вычислений из процентов.
                        //В исходном документе если и была скидка, то она записана в поле CustomDiscountAmount,
                        //поэтому надо сбросить значение DiscountSum
                        this.DiscountSum = startDiscount;
                    }
                    else {
                        // The original discount is scaled per unit to the returned quantity: 30
                        // discount over 3 units, returning 2, gives 20.
                        var startCostOfUnitDiscount = startDiscount / startQuantity;
                        var discoutSum = startCostOfUnitDiscount * this.Quantity;
                        this.DiscountSum = Math.Round(discoutSum.Value, 2);
                    }
                }

                Decimal? pri = raw - this.DiscountSum;

                // When the discount exceeds the line amount it is converted to a percent of Sum
                // and reapplied to the raw amount, scaling it down to fit.
                if (pri < 0) {
                    var discountPercent = CalcHelper.CalcPercentsFromSum(this.Sum, this.DiscountSum.Value);

                    this.DiscountSum = CalcHelper.CalcSumFromPercents(raw, discountPercent);

                    pri = raw - this.DiscountSum;
                }

                this.PriceOut = pri;
            }
            else {
                this.DiscountSum = null;
                this.PriceOut = raw;
            }

            this.RaisePositionRecalced();

            // A zero quantity removes the line after listeners have seen the recalculated values;
            // RaiseRemoveOperation needs CurGood to be set.
            if ( this.Quantity == 0 ) {
                this.RaiseRemoveOperation();
            }
        }

        /// <summary>
        /// Сбрасывает примененную ранее скидку
        /// </summary>
        public void ResetDiscount() {
            this.CustomDiscountType = null;
            this.DiscountSum = null;
            this.CustomDiscountAmount = null;
            this.DiscountSource = null;
        }

        /// <summary>
        /// Устанавливает знижку на позицию операции
        /// </summary>
        /// <param name="type">Тип знижки на позицию</param>
        /// <param name="source">Источник скидки</param>
        /// <param name="amount">Величина знижки. Для типа Percent - знижка в процентах. 
        /// Для типа Sum - сумма скидки в деньгах</param>
        /// <param name="ignoreValidatePrc">Игнорировать проверку того, что знижка
        /// в процентах указана в диапазоне [0 : 100] (по умолчанию - проверка осуществляется)</param>
        public void SetDiscount(DiscountType type, DiscountSource source, Decimal amount, Boolean ignoreValidatePrc = false) {            
            // Both discount kinds are derived from UnitPrice, so a discount cannot be set before
            // the price.
            if (this.UnitPrice == null ) {
                throw new System.ComponentModel.DataAnnotations.ValidationException("Не вказано ціну товару на яку робиться знижка");
            }

            switch (type) {
                case DiscountType.Sum:
                    //Если сумма знижки больше суммы операции,
                    //кидаем ошибку, т.к. такого быть не может
                    this.ValidateDiscountSum(amount);
                    break;
                case DiscountType.Percent:
                    //Если знижка в процентах больше чем умещается в заданный диапазон,
                    //кидаем ошибку, т.к. такого быть не может
                    if (!ignoreValidatePrc) {
                        this.ValidateDiscountPercents(amount);
                    }

                    break;

                default:
                    if (!ignoreValidatePrc) {
                        throw new ArgumentException("Невідомий тип знижки", nameof(type));
                    }
                    break;
            }

            this.CustomDiscountType = type;

            // For a money discount the percent amount is cleared so ActualDiscountAmount cannot
            // also apply a percent.
            if (type == DiscountType.Sum) {
                this.CustomDiscountAmount = null;
                
                this.ValidateDiscountSum(amount);
                this.DiscountSum = amount;
            }
            else {
                this.CustomDiscountAmount = amount;
            }

            //Если знижки нет, зануляем источник знижки, 
            //чтобы в записях таблицы источников знижки не было лишних записей
            if ( amount == 0M) {
                this.DiscountSource = null;
            }
            else {
                this.DiscountSource = source;
            }
        }

        public DiscountContainer CreateDiscountContainer() => new DiscountContainer(this);

        /// <summary>
        /// Разбвязывает сумму операции, если покупается товар
        /// в нескольких чеках
        /// </summary>
        public void SetPrepayment(Decimal leftToPay, Decimal alreadyPayed) {
            //приоритет по скидкам - система -> пользователь            
            //Скидка системы (бонусы) может имет только сумму.
            //Также накладывается первой на позицию, затем, в случае необходимости,
            //идет применение кастомной скидки пользователя
            if ( this.CustomDiscountAmount != null ) {
                this.CustomDiscountType = DiscountType.Sum;
                this.CustomDiscountAmount = null;
            }

            this.PriceOut = this.RawPrice - (this.DiscountSum ?? 0);

            this.LeftToPay = leftToPay > 0 ? leftToPay : (Decimal?)null;
            this.AlreadyPayed = alreadyPayed > 0 ? alreadyPayed : (Decimal?)null;

            // PriceOut becomes the part paid in this receipt: a net 100 with 50 left and 20
            // already paid leaves 30. Non-positive parts are stored as null but still subtracted.
            this.PriceOut = this.PriceOut - (leftToPay + alreadyPayed);
        }

        public void ResetPrepayment() {
            // Restores the full discounted amount and drops both prepayment parts.
            this.PriceOut = this.RawPrice - (this.DiscountSum ?? 0);

            this.LeftToPay = null;
            this.AlreadyPayed = null;
        }

        public Operation CloneSale(Guid newDocumentID) {
            // The sale flag follows whether PriceOut is set; the initializer then overwrites the
            // defaults from the constructor, writing backing fields directly so the
            // CustomDiscountAmount setter does not clear a discount equal to the price-list one.
            return new Operation(CurGood, this.DocType, newDocumentID, this.PriceOut.HasValue) {
                CustomDiscountType = CustomDiscountType,
                customDiscount = this.customDiscount,
                discountSum = this.discountSum,
                quantity = this.quantity,
                unitPrice = this.unitPrice,
                PriceOut = this.PriceOut,
                AlreadyPayed = this.AlreadyPayed,
                LeftToPay = this.LeftToPay,
                ExciseStamps = this.ExciseStamps,
                PwnDir = this.PwnDir,
                PayerPactNum = this.PayerPactNum
            };

            
        }

        private void RaisePositionRecalced() => this.PositionRecalced?.Invoke();

        private void RaiseRemoveOperation() => this.RemoveOperation?.Invoke(this.CurGood.ID);
    }
}
