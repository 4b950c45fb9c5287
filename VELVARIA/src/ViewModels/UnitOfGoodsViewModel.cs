/*
 * Plain data holder for one goods line: name, codes, amounts, linked rates, group and firm ids. It
 * has no logic and raises no change notifications, so bound views are not updated when a property
 * is set.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;

namespace VELVARIA.ViewModels
{
    public class UnitOfGoodsViewModel
    {
        public string Name { get; set; }

        public string VendorCode { get; set; }
     
        public decimal Sum { get; set; }
      
        public decimal UnitsQuantity { get; set; }
       
        public decimal EnteredQuantity { get; set; }

        public Guid GoodID { get; set; }

        public string UnitCode { get; set; }

        public List<Rate> RateGoods { get; set; }

        // признак веса. если true то сумма за еденицу должна считаться как сумма/кол-во, иначе как есть
        public bool HasWeight { get; set; }

        /// <summary>
        /// This is kept separately from EnteredQuantity, and nothing here keeps the two in sync.
        /// </summary>
        public string EnteredQuantityToString { get; set; }
        public Guid? GroupGoodsId { get; set; }
        public string GroupName { get; set; }
        public bool IsArchiveGoods { get; set; }
        public long FirmId { get; set; }
        public long GoodType { get; set; }
    }
}
