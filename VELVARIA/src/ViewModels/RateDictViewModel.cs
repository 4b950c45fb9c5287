/*
 * Lets the user pick a rate of one type. The constructor loads the current firm's rates of the
 * given rate's type, wraps each one in a RateViewModel for the grid, and preselects the entry with
 * the given ID. The OK action refuses to proceed until a record is selected.
 */
using Microsoft.Win32;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.UC.Dialogs;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace VELVARIA.ViewModels
    {
    public class RateDictViewModel : DialogViewModelBase
        {
        private IRateEngine rateEngine;
        public GridController<RateViewModel>    GridController { get; }

        public RateViewModel SelectedRecord
            {
            get { return GridController.CurrentRecord; }

            }
        public RateDictViewModel(RateViewModel rate)
            {
            rateEngine = ServiceLocator.Get<IRateEngine>();
            okAction = SelectRecord;
            GridController = new GridController<RateViewModel>();
            List<RateViewModel> rates = new List<RateViewModel>(
                rateEngine.GetRateByType(rate.Type, LANLARELApi.CurrentRegister.FirmId).Select(r => {
                    return new RateViewModel(r);
                }));
            // Builds the caption from the type name, so a TypeName of X gives "Ставка X, %".
            TypeName = "Ставка " + rate.TypeName + ", %";
            GridController.Records = rates;
            // An ID of 0 skips preselection; an ID that is not in the loaded list leaves
            // CurrentRecord null.
            if(rate.ID != 0)
                GridController.CurrentRecord = rates.Where(r => r.ID == rate.ID).FirstOrDefault();

            }
            public string TypeName
                {
                get;
                }

            /// <summary>
            /// Warns and returns false while nothing is selected, so the OK action does not
            /// complete.
            /// </summary>
            private bool SelectRecord()
                {
                if (GridController.CurrentRecord == null)
                    {
                    LANLARELMessageBox.ShowOK("Оберіть ставку", MessageBoxImage.Exclamation);
                    return false;
                    }
                return true;
                }
        }
    }
