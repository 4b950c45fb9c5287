/*
 * Provides a searchable dictionary dialog of UKTZED codes. The constructor fetches all records,
 * sorts them, gives them to the grid controller, and selects the one matching prevID. It also
 * registers GetCombinedRecord as the grid's record-combining delegate. Text set through
 * FilterString is passed on to the grid as its search query, and the selection is exposed through
 * RecordSelected and SelectedRecord.
 */
using System;
using System.Text;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels.UtilityViewModels;
using System.Linq;

namespace VELVARIA.ViewModels
    {
    public class UKTZEDDictionaryViewModel : ViewModelBase, IVELVARIADictionary
        {
        private IUktzedEngine uktzedEngine;

        public UKTZEDDictionaryViewModel(long? prevID)
            {
            uktzedEngine = ServiceLocator.Get<IUktzedEngine>();

            GridController = new GridController<UKTZED>();
            GridController.CombineRecordDelegate += GetCombinedRecord;

            InitGrid(prevID);
            }

        public string DialogName => "Коди УКТ ЗЕД";

        public GridController<UKTZED> GridController { get; }

        /// <summary>
        /// Write-only: setting it passes the text straight to the grid's SearchedQuery.
        /// </summary>
        public string FilterString
            {
            set
                {
                GridController.SearchedQuery = value;
                }
            }

        public bool RecordSelected => GridController.CurrentRecord != null;

        public string NotSelectedText => "Оберіть код УКТЗЕД товару";

        public UKTZED SelectedRecord => GridController.CurrentRecord;


        /// <summary>
        /// Joins the code and name with no separator, so code "1234" and name "Name" give
        /// "1234Name".
        /// </summary>
        private StringBuilder GetCombinedRecord(UKTZED record)
            {
            StringBuilder combinedRecord = new StringBuilder();
            combinedRecord.Append(record.Code);
            combinedRecord.Append(record.Name);

            return combinedRecord;
            }

        private void InitGrid(long? prevID)
            {
            var uktzedList = uktzedEngine.GetAllRecords();
            // Sorted with UKTZED's default comparison before it reaches the grid.
            uktzedList.Sort();
            GridController.Records = uktzedList;

            if (prevID != null)
                {
                // A prevID that is not among the loaded records leaves no record selected.
                GridController.CurrentRecord = uktzedList.FirstOrDefault(u => u.ID == prevID.Value);
                }
            }
        }
    }
