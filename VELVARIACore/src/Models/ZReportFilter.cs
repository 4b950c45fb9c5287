/*
 * Holds one Z-report entry for filtering: its number, optional shift id, order date and filter
 * type, plus the caption that ToString returns.
 */
using System;

namespace VELVARIA.Core.Models
{
    public class ZReportFilter
    {
        #region Fields
        #endregion

        #region Propetries
        public string Number { get; set; }
        public string StringName { get; set; }
        public Guid? ShiftID { get; set; }
        public DateTime OrderDate { get; set; }
        public ZReportFilterType Type { get; set; }
        #endregion

        #region Constructors
        public ZReportFilter()
        {
        }

        #endregion

        #region Methods
        public override string ToString()
        {
            // Returns null if StringName was never set.
            return StringName;
        }
        #endregion
    }
}
