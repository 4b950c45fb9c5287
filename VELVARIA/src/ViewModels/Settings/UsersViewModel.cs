/*
 * Lists the users certified for the current register's firm, filterable by role and by a name
 * search. Init loads and wraps the certificates, moves the signed-in user to the front and builds
 * the role options and a ListCollectionView over the list. It then sets an empty query, which
 * installs the view filter through UpdateFilter. Later query edits and role selections both re-run
 * UpdateFilter, which replaces the filter predicate and rebuilds SearchBoxItems from the full
 * list.
 */
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Helpers.Commands;
using VELVARIA.LANLAREL;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Data;
using System.ComponentModel;

namespace VELVARIA.ViewModels.Settings
{
    public class UsersViewModel : ViewModelBase
    {
        UserEngine usersEngine;
        public ICommand FilterItemChangedCommand { get; }
        public ICollectionView UsersView { get; private set; }
        List<FilterBoxItem> filterBoxItems = new List<FilterBoxItem>();
        public List<FilterBoxItem> FilterBoxItems
        {
            get => filterBoxItems;
            set => SetField(ref filterBoxItems, value);
        }
        List<string> selectedFilterValue = new List<string>();
        List<SearchableUserViewModel> searchBoxItems = new List<SearchableUserViewModel>();
        /// <summary>
        /// Full unfiltered list; UsersView and, with no specific role chosen, SearchBoxItems refer
        /// to this same instance.
        /// </summary>
        List<SearchableUserViewModel> allusers = new List<SearchableUserViewModel>();

        public List<SearchableUserViewModel> SearchBoxItems 
        { 
            get => searchBoxItems;
            set => SetField(ref searchBoxItems, value); 
        }

        string searchedQuery;

        public string SearchedQuery
        {
            get { return searchedQuery; }

            set
            {
                // UpdateFilter runs only when SetField reports that the query changed.
                if (SetField(ref searchedQuery, value))
                {
                    UpdateFilter();
                }
            }
        }
        public UsersViewModel()
        {
            Init();
            FilterItemChangedCommand = new RelayCommand(FilterChanged);

        }

        void FilterChanged(object p)
        {
            // Any other parameter type is ignored; the selected list is kept by reference.
            if (p is List<string> selected)
            {
                selectedFilterValue = selected;
                UpdateFilter();
            }

        }
        private void UpdateFilter()
        {
            if (SearchedQuery == null)
            {
                // Assigning through the property may re-enter UpdateFilter via the setter; the
                // outer call then continues with the empty string.
                SearchedQuery = string.Empty;
            }
            var _filterString = SearchedQuery.ToLower();
            // Before Init creates the view no filter can be installed, so the call only normalizes
            // the query.
            if(UsersView == null)
            {
                return;
            }
            (UsersView as ListCollectionView).Filter = e =>
            {
                var shopViewModel = e as SearchableUserViewModel;
                if (shopViewModel == null)
                {
                    return false;
                }
                // An empty selection, or one containing the all-items name, lets every role
                // through; otherwise Position must equal one of the selected names exactly.
                if (selectedFilterValue != null && selectedFilterValue.Count() > 0)
                {
                    if (!selectedFilterValue.Contains("Всі"))
                    {
                        if (!selectedFilterValue.Contains(shopViewModel.Position))
                        {
                            return false;
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(_filterString))
                {
                    return true;
                }
                if (shopViewModel.UserProfile.FIO != null)
                {
                    // The query is lowercased when the filter is built and matched
                    // case-insensitively, so "pet" matches a FIO containing "Pet"; an entry with a
                    // null FIO fails any non-blank query.
                    if (shopViewModel.UserProfile.FIO.Contains(_filterString) || shopViewModel.UserProfile.FIO.IndexOf(_filterString, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            };
            // SearchBoxItems follows only the role selection, not the text query, with users
            // grouped in the order the roles were selected.
            if (selectedFilterValue.Count > 0 && !selectedFilterValue.Contains("Всі"))
            {
                var searchedrros = new List<SearchableUserViewModel>();
                foreach(var role in selectedFilterValue)
                {
                    searchedrros.AddRange(allusers.Where(r => r.Position == role));
                }
                SearchBoxItems = searchedrros;
                
            }
            else
            {
                
                SearchBoxItems = allusers;
            }

        }
        private bool TextFilterValues(object obj) =>
            ((SearchableUserViewModel)obj).Name.Contains(searchedQuery);

        void Init()
        {
            FilterBoxItems = new List<FilterBoxItem>()
            {
                new FilterBoxItem { Activate = true, AllItemsFilterOption = true,DisplayName="Всі" },
                new FilterBoxItem { Activate = false, AllItemsFilterOption = false, DisplayName="Старший касир" },
                new FilterBoxItem { Activate = false, AllItemsFilterOption = false, DisplayName="Касир" }
            };
            usersEngine = ServiceLocator.Get<UserEngine>();
            allusers = usersEngine.GetCertificateByFirmId(LANLARELApi.CurrentRegister.FirmId).Select(g => new SearchableUserViewModel(g)).ToList();
            if(allusers !=null)
            {
                foreach (var user in allusers)
                {
                    if (user.IsCurrentUser)
                    {
                        // The break right after Remove and Insert ends the loop before the
                        // enumerator advances over the changed list.
                        allusers.Remove(user);
                        allusers.Insert(0, user);
                        // The signed-in user's role label comes from the current register,
                        // overriding the one derived from the certificate.
                        user.Position = LANLARELApi.CurrentRegister.IsChiefCashier ? "Старший касир":"Касир";
                        
                        break;
                    }
                }
            }
            SearchBoxItems = allusers;

            UsersView = new ListCollectionView(allusers);
            // UsersView has a private setter that raises no notification, so the change is
            // announced here.
            OnPropertyChanged(nameof(UsersView));

            // Must follow the view's creation: the query change runs UpdateFilter, which installs
            // the filter only once UsersView exists.
            SearchedQuery = string.Empty;


        }
    }
}
