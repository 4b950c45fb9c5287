/*
 * Lists DKPP type records in a grid for picking in a dictionary dialog. The constructor gets the
 * data engine from ServiceLocator and wires the combined-text delegate. It then loads all records,
 * sorts them in place and hands them to the grid. A previous ID, if given, reselects that record,
 * and filter text is passed on as the grid's search query.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Linq;
using System.Text;

namespace VELVARIA.ViewModels
{
    public class DKPPTypeDictionaryViewModel : ViewModelBase, IVELVARIADictionary
    {
        IDKPPTypeEngine engine;

        public DKPPTypeDictionaryViewModel(long? prevID)
        {
            engine = ServiceLocator.Get<IDKPPTypeEngine>();
            gridController = new GridController<DKPPType>();
            gridController.CombineRecordDelegate += GetCombinedRecord;
            InitGrid(prevID);
        }

        private StringBuilder GetCombinedRecord(DKPPType record)
        {
            StringBuilder sb = new StringBuilder();
            // Num and Name are appended with no separator between them.
            sb.Append(record.Num);
            sb.Append(record.Name);

            return sb;
        }

        void InitGrid(long? prevID)
        {
            var records = engine.GetAllRecords();
            records.Sort();
            gridController.Records = records;
            if (prevID != null)
                gridController.CurrentRecord = records.Where((r) => r.ID == (long)prevID).FirstOrDefault();
        }

        public string DialogName => "Коди за ДКПП";

        private GridController<DKPPType> gridController;
        public GridController<DKPPType> GridController => gridController;

        public string FilterString
        {
            set => gridController.SearchedQuery = value;
        }

        public bool RecordSelected => gridController.CurrentRecord != null;

        public string NotSelectedText => "Оберіть тип ДКПП";
    }
}
