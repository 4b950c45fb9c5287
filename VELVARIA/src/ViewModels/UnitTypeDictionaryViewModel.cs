/*
 * Provides a searchable dictionary dialog of unit types. The constructor loads all records into
 * the grid controller in the order the engine returns them, unsorted, and selects the one matching
 * prevID. It also registers GetCombinedRecord as the grid's record-combining delegate.
 * FilterString passes search text to the grid, and RecordSelected reports whether the grid holds a
 * current record.
 */
using System.Text;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels.UtilityViewModels;
using System.Linq;

namespace VELVARIA.ViewModels
    {
    public class UnitTypeDictionaryViewModel : ViewModelBase, IVELVARIADictionary
        {
        private IUnitTypeEngine unitTypeEngine;

        public UnitTypeDictionaryViewModel(long? prevID)
            {
            unitTypeEngine = ServiceLocator.Get<IUnitTypeEngine>();

            GridController = new GridController<UnitType>();
            GridController.CombineRecordDelegate += GetCombinedRecord;

            InitGrid(prevID);
            }

        public GridController<UnitType> GridController { get; }

        public string DialogName => "Одиниці виміру";

        public string FilterString
            {
            set
                {
                GridController.SearchedQuery = value;
                }
            }

        public bool RecordSelected => GridController.CurrentRecord != null;

        public string NotSelectedText => "Оберіть одиницю товару";


        /// <summary>
        /// Joins Num, Name and ShortName with no separator, so Num "1", Name "Unit" and ShortName
        /// "u" give "1Unitu".
        /// </summary>
        private StringBuilder GetCombinedRecord(UnitType record)
            {
            StringBuilder combinedRecord = new StringBuilder();
            combinedRecord.Append(record.Num);
            combinedRecord.Append(record.Name);
            combinedRecord.Append(record.ShortName);

            return combinedRecord;
            }

        private void InitGrid(long? prevID)
            {
            var unitTypeList = unitTypeEngine.GetAllRecords();
            // Unlike the UKTZED list, this list is not sorted before it is shown.
            GridController.Records = unitTypeList;

            if (prevID != null)
                {
                // Selects nothing when prevID is absent from the list, like the rate dialog.
                GridController.CurrentRecord = unitTypeList.FirstOrDefault(d => d.ID == prevID.Value);
                }
            }
        }
    }
