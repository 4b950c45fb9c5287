using VELVARIA.ViewModels;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace VELVARIA.Helpers.UI.ViewModels
{
    /// <summary>
    /// Subclasses supply the result handling. Filter is virtual so they can change how results are
    /// loaded.
    /// </summary>
    public abstract class SearchViewModel : ViewModelBase
    {
        protected Func<string, Task<IEnumerable>> filterCallback;
        protected ObservableCollection<object> displayedResults = new ObservableCollection<object>();

        private string lastSearchedQuery = string.Empty;
        private int filterVersion;

        public SearchViewModel(Func<string, Task<IEnumerable>> filtCallback)
        {
            filterCallback = filtCallback;
        }

        /// <summary>
        /// Последняя строка фильтра
        /// </summary>
        public string LastSearchedQuery { get => lastSearchedQuery; }

        /// <summary>
        /// Есть ли результаты поиска
        /// </summary>
        public bool HasResults { get => displayedResults.Count > 0; }

        /// <summary>
        /// Выполняет фильтрацию сооответственно запросу
        /// </summary>
        /// <param name="searchQuery"></param>
        public virtual async Task Filter(string searchQuery)
        {
            lastSearchedQuery = searchQuery;
            var version = ++filterVersion;
            displayedResults.Clear();

            // A blank or whitespace query leaves the list empty without calling the callback.
            if (string.IsNullOrWhiteSpace(searchQuery))
                return;

            var fountResults = await filterCallback(searchQuery);

            // Results of a call that was overtaken by a newer Filter call are discarded.
            if (version != filterVersion)
                return;

            foreach (var item in fountResults)
            {
                displayedResults.Add(item);
            }
        }

        /// <summary>
        /// Найденные в соответствии с фильтром записи
        /// </summary>
        public ObservableCollection<object> DisplayedResults { get => displayedResults; }
    }
}
