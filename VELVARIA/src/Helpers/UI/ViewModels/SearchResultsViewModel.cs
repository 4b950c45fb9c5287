using VELVARIA.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace VELVARIA.Helpers.UI.ViewModels
{
    /// <summary>
    /// Представляет модель представления для окна поиска товаров, он же контролл выбора товара
    /// </summary>
    public class SearchResultsViewModel : ViewModelBase
    {
        /// <summary>
        /// This keeps its own results and callback instead of deriving from SearchViewModel, so
        /// changes to either class are not shared.
        /// </summary>
        private ObservableCollection<object> displayedResults = new ObservableCollection<object>();
        private Func<string, Task<IEnumerable>> filterCallback;
        private Action confirmCallback;
        private Action notFoundCallback;

        private string lastSearchedQuery = string.Empty;

        public SearchResultsViewModel(Func<string, Task<IEnumerable>> filterCallback)
        {
            this.filterCallback = filterCallback;
        }

        public SearchResultsViewModel(Func<string, Task<IEnumerable>> filterCallback, Action confirmCallback, Action notFoundCallback)
            : this(filterCallback)
        {
            this.confirmCallback = confirmCallback;
            this.notFoundCallback = notFoundCallback;
        }

        /// <summary>
        /// Найденные в соответствии с фильтром записи
        /// </summary>
        public ObservableCollection<object> DisplayedResults { get => displayedResults; }

        /// <summary>
        /// Последняя строка фильтра
        /// </summary>
        public string LastSearchedQuery { get => lastSearchedQuery; }

        /// <summary>
        /// True если показан каталог без цен (для получения кода товара)
        /// </summary>
        public bool IsWithoutPrice { get; set; }

        /// <summary>
        /// Handlers of collection changes can read this to tell a post-confirm clear from an
        /// ordinary clear. It is true only during the Clear call in Confirm.
        /// </summary>
        public bool IsClearMode = false;

        /// <summary>
        /// Есть ли результаты поиска
        /// </summary>
        public bool HasResults { get => displayedResults.Count > 0; }

        /// <summary>
        /// Выполняет фильтрацию сооответственно запросу
        /// </summary>
        /// <param name="searchQuery"></param>
        public async Task Filter(string searchQuery)
        {
            // The query is recorded before the await, so LastSearchedQuery reflects the newest
            // request even while an older one is still pending.
            lastSearchedQuery = searchQuery;
            displayedResults.Clear();

            if (string.IsNullOrWhiteSpace(searchQuery))
                return;

            var fountResults = await filterCallback(searchQuery);
            // Results of a call whose query is no longer the latest one are dropped. Otherwise the
            // list is cleared again after the await before this call's items are added.
            if (!string.Equals(searchQuery, lastSearchedQuery, StringComparison.Ordinal))
                return;
            displayedResults.Clear();

            foreach (var item in fountResults)
            {
                displayedResults.Add(item);
            }
        }

        /// <summary>
        /// Событие подтверждения записи
        /// </summary>
        public bool Confirm()
        {
            // Without a confirm callback nothing happens, and the method returns false.
            if (confirmCallback == null) return false;

            // In the no-price catalogue mode, confirmation proceeds even with zero results.
            bool confirmResult = HasResults || IsWithoutPrice;


            if (confirmResult)
            {
                confirmCallback();
            }
            else
            {
                // This throws if the short constructor was used, since notFoundCallback stays
                // null.
                notFoundCallback();
            }

            try
            {
                if (confirmResult)
                {
                    IsClearMode = true;
                }

                displayedResults.Clear();
            }
            finally
            {
                // The flag is restored even if a collection handler throws, so it cannot stay set.
                IsClearMode = false;
            }
            return true;
        }
    }
}
