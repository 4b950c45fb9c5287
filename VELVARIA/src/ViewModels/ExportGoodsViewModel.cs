/*
 * Exports goods to a semicolon-delimited CSV file chosen by the user, while a progress dialog
 * tracks the work. Press_Export_Click, the dialog's OK action, asks for a path, starts RunProcess
 * without awaiting it, and then shows the progress dialog modally. RunProcess works on a
 * thread-pool task: it takes either the goods list given to the constructor or all of the firm's
 * goods, narrows them to the active groups, and builds the whole CSV in memory before writing it
 * to the file in one go. The shared UCProgressImportExport instance carries the progress, the
 * cancel flag and the final state between the two methods, and hasError carries the outcome back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.UC.Dialogs;
using VELVARIA.ViewModels.UtilityViewModels;
using VELVARIA.Core;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using static VELVARIA.Helpers.CustomControls.FilterBoxGroups;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using System.Linq;

namespace VELVARIA.ViewModels
    {
    public class ExportGoodsViewModel : DialogViewModelBase
        {
        private long FirmID => LANLARELApi.CurrentRegister.FirmId;
        private IGoodsGroupEngine goodsGroupEngine;
        private string _fileName = string.Empty;
        public string FileName
            {
            get => _fileName;
            set
                {
                _fileName = value;
                OnPropertyChanged(nameof(FileName));
                }
            }
        private IGoodsEngine goodsEngine;
        /// <summary>
        /// Group filter items read by RunProcess, where only items with Activate set count; nothing
        /// in this class assigns the list.
        /// </summary>
        public List<FilterBoxItem> goodsGroupsLst;
        /// <summary>
        /// Goods handed to the constructor, exported as they are unless IsNoUsingRstFltGoods is
        /// set; null when the constructor gets no list.
        /// </summary>
        public List<Goods> goodsRSTFltLst;
        /// <summary>
        /// Created anew on each OK press and shared with RunProcess, which reports progress to it
        /// and checks its BreakTheProcess flag to stop.
        /// </summary>
        private UCProgressImportExport progressModel;

        /// <summary>
        /// Set by RunProcess and returned, negated, by Press_Export_Click.
        /// </summary>
        private bool hasError;

        public ExportGoodsViewModel(List<Goods> FilteredGoods = null)
            {
            okAction = Press_Export_Click;
            FileName = "";

            goodsRSTFltLst = FilteredGoods;

            goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            goodsGroupEngine = ServiceLocator.Get<IGoodsGroupEngine>();
            }
            public bool _IsNoUsingRstFltGoods;
            /// <summary>
            /// When true, the export loads all of the current firm's goods instead of using the
            /// passed list, and fills in their rates and groups.
            /// </summary>
            public bool IsNoUsingRstFltGoods
                {
                get { return _IsNoUsingRstFltGoods; }
                set { SetField(ref _IsNoUsingRstFltGoods, value); }
                }
            /// <summary>
            /// Returning false when no file is picked signals that the OK action did not complete;
            /// otherwise the result reflects hasError as it stands once the progress dialog closes.
            /// </summary>
            private bool Press_Export_Click()
                {
                progressModel = new UCProgressImportExport(this, "Зачекайте, триває процес експорту номенклатури");
                var dlg = new System.Windows.Forms.SaveFileDialog();
                dlg.Filter = "CSV файли (*.csv)|*.csv|Всі файли (*.*)|*.*";
                dlg.RestoreDirectory = true;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrEmpty(dlg.FileName))
                    {
                    return false;
                    }
            else
                {
                // RunProcess is async void, so it runs up to its first await and returns; the
                // background task and the modal progress dialog below then run at the same time.
                RunProcess(dlg.FileName);

                var res = ServiceLocator.Get<IWindowDialogService>()
                    .ShowDialog("", progressModel);
                // Success is announced and this dialog closed only if the progress dialog returned
                // true and the process was not broken.
                if (res == true && !progressModel.BreakTheProcess)
                    {
                    LANLARELMessageBox.Show("Експорт успішно завершено");
                    Close();
                    }
                }
            return !hasError;
            }

            private async void RunProcess(string fileName)
                {
                // Reset at the start so that the outcome of an earlier run does not carry over.
                hasError = false;
                Logger.LogInfo("Початок експорту номенклатури " + FileName);
            try
                {
                await Task.Run(() =>
                    {
                    var goods = (!IsNoUsingRstFltGoods) ? goodsRSTFltLst : goodsEngine.GetGoods(LANLARELApi.CurrentRegister.FirmId, true);
                    // An empty list ends the task before the file is opened, so no file is
                    // created; unless the process was broken, it is then reported as finished
                    // successfully.
                    if (goods.Count() == 0)
                        return;
                    // GetGoods reads the goods rows alone: their VAT, excise and group, which the
                    // list's goods carry, are looked up here, each group once.
                    if (IsNoUsingRstFltGoods)
                    {
                        var groups = goods.Select(g => g.GoodsGroupID).Distinct().ToDictionary(id => id, id => goodsGroupEngine.GetRecord(id));
                        // When Rates is null, both rates stay null; every goods item finds its
                        // group because the dictionary was built from the same list.
                        goods.ForEach(g => { g.RateVAT = g.Rates?.FirstOrDefault(r => r.TypeID == RateType.VAT); g.RateExcise = g.Rates?.FirstOrDefault(r => r.TypeID == RateType.ExciseTax); g.Group = groups[g.GoodsGroupID]; });
                    }
                    List<Guid> selGrp = goodsGroupsLst?.Where(i => i.Activate)?.Select(x => x.GUID)?.ToList() ?? new List<Guid>();
                    List<string> selGrpName = goodsGroupsLst?.Where(i => i.Activate)?.Select(x => x.DisplayName)?.ToList() ?? new List<string>();
                    // Filtering is skipped only when exactly one group is active and its GUID is
                    // Guid.Empty. Any other selection, including none, keeps just the goods whose
                    // GoodsGroupID is among the active GUIDs: for example, two active groups keep
                    // the goods of those two, and an empty selection keeps none.
                    if (selGrp.Count() != 1 || selGrp[0] != Guid.Empty)
                        {
                        goods = goods.Where(x => selGrp.Contains(x.GoodsGroupID)).ToList();
                        }

                    // Uses a semicolon delimiter and the uk-UA culture; the header row is written
                    // field by field below, not generated from a class map.
                    var config = new CsvConfiguration(new CultureInfo("uk-UA"))
                        {
                        Delimiter = ";",
                        HasHeaderRecord = true
                        };

                    MainHelper.Instance.Post(() =>
                        {
                        // Progress values are posted through MainHelper rather than set directly
                        // from the worker thread.
                        progressModel.Size = goods.Count();
                        }
                );
                    int logicalCurrentRow = 0;
                    // With append set to false, an existing file is overwritten; the text is
                    // encoded with code page 1251. The file is created here, before any row is
                    // written.
                    using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.GetEncoding(1251)))
                        {
                        // Rows are collected in memory and reach the file only after the loop has
                        // finished.
                        using (StringWriter result = new StringWriter())
                            {
                            using (var csv = new CsvWriter(result, config))
                                {
                                //Write header
                                csv.WriteField("Артикул");
                                csv.WriteField("Штрихкод");
                                csv.WriteField("УКТЗЕД");
                                csv.WriteField("ДКПП");
                                csv.WriteField("Назва товару");
                                csv.WriteField("Одиниця виміру(код)");
                                csv.WriteField("Одиниця виміру(назва)");
                                csv.WriteField("Ціна");
                                csv.WriteField("ПДВ(літера)");
                                csv.WriteField("ПДВ(ставка)");
                                csv.WriteField("Акциз(літера)");
                                csv.WriteField("Акциз(ставка)");
                                csv.WriteField("Тип(товар-1/послуга-2)");
                                csv.WriteField("Група");
                                csv.NextRecord();
                                foreach (Goods good in goods)
                                    {
                                    // The second argument of WriteField requests quoting, so
                                    // non-blank values are quoted, while null or blank values are
                                    // written unquoted as empty fields. Text values are trimmed
                                    // first.
                                    csv.WriteField(good.VendorCode?.Trim(), !string.IsNullOrWhiteSpace(good.VendorCode));
                                    csv.WriteField(good.Barcode?.Trim(), !string.IsNullOrWhiteSpace(good.Barcode));
                                    csv.WriteField(good.UKTZED?.Code?.Trim(), !string.IsNullOrWhiteSpace(good.UKTZED?.Code));
                                    csv.WriteField(good.DKPPInfo?.Num?.Trim(), !string.IsNullOrWhiteSpace(good.DKPPInfo?.Num));
                                    csv.WriteField(good.Name?.Trim(), !string.IsNullOrWhiteSpace(good.Name));
                                    csv.WriteField(good.UnitInfo?.ShortName?.Trim(), !string.IsNullOrWhiteSpace(good.UnitInfo?.ShortName));
                                    csv.WriteField(good.UnitInfo?.Name?.Trim(), !string.IsNullOrWhiteSpace(good.UnitInfo?.Name));
                                    // Price is quoted only when Sum is not null; rate amounts
                                    // follow the same rule.
                                    csv.WriteField(good.Price?.Sum.ToString(), good.Price?.Sum!=null);
                                    csv.WriteField(good.RateVAT?.Letter?.Trim(), !string.IsNullOrWhiteSpace(good.RateVAT?.Letter));
                                    csv.WriteField(good.RateVAT?.Amount?.ToString(), good.RateVAT?.Amount != null);    
                                    csv.WriteField(good.RateExcise?.Letter?.Trim(), !string.IsNullOrWhiteSpace(good.RateExcise?.Letter));
                                    csv.WriteField(good.RateExcise?.Amount?.ToString(), good.RateExcise?.Amount != null);
                                    csv.WriteField(good.TypeID.ToString(), !string.IsNullOrWhiteSpace(good.TypeID.ToString()));
                                    csv.WriteField(good.Group?.Name, !string.IsNullOrWhiteSpace(good.Group?.Name));
                                    csv.NextRecord();
                                    if (null != progressModel)
                                        {
                                        // A cancel returns from the task before the buffered text
                                        // is written, which leaves the file that the StreamWriter
                                        // has already created or truncated empty.
                                        if (progressModel.BreakTheProcess)
                                            return;
                                        MainHelper.Instance.Post(() =>
                                            {
                                            progressModel.ItemsCount = logicalCurrentRow++;
                                            }
                            );
                                        }
                                    }
                                //At the end write to the file
                                writer.Write(result.ToString());
                                writer.Close();
                                }
                            }
                        }
                    });
                // After the task, a broken run is marked as stopped with an error and any other
                // run as finished successfully.
                if (!progressModel.BreakTheProcess)
                    progressModel.ProcessStopedSucsesfully();
                else
                    progressModel.StopWithError();
                hasError = progressModel.BreakTheProcess;
                }
            catch (BaseMessageException baseMessageException)
                {
                hasError = true;

                LANLARELMessageBox.ShowOK(baseMessageException.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Error);
                progressModel.StopWithError();
                }
            catch (Exception exception)
                {
                Logger.LogError(exception.ToString());
                hasError = true;

                LANLARELMessageBox.ShowOK("Сталося помилка: " + exception.Message, App.UVAGA_MESSAGE, App.OK_MESSAGE, MessageBoxImage.Error);
                progressModel.StopWithError();
                }
            }
        }
    }
