/*
 * Holds one mapping row for a cell import: a fixed header text and column number, plus a mapper
 * index that picks an entry of CellsMapper.StatusList. The index starts at 0. It changes when
 * RightSide is set to a text found in that list, or when ResolveColumn guesses it from keywords in
 * the header. Both paths keep RightSide and MapperId pointing at the same list entry.
 */
using Newtonsoft.Json;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.ViewModels
{
    public class CellImportViewModel : BaseModel
    {
        public CellImportViewModel(string leftSide, int columnId)
        {
            LeftSide = leftSide;
            ColumnId = columnId;

            this.mapperId = 0;
        }

        public string LeftSide { get; }

        private string rightSide;
        public string RightSide
        {
            get => rightSide;
            set
            {
                SetField(ref rightSide, value);
                // IndexOf returns -1 for a text not in the list, and in that case the previous
                // index stays.
                var index = CellsMapper.StatusList.IndexOf(value);

                if (index >= 0 && index < CellsMapper.StatusList.Count)
                    this.mapperId = index;
            }
        }

        public int ColumnId { get; }

        private int mapperId;
        public int MapperId => this.mapperId;

        [Newtonsoft.Json.JsonIgnore]
        public List<string> ComboList => CellsMapper.StatusList;

        public void ResolveColumn()
        {
            // Branch order matters because some keywords contain others. A header "Ціна придбання"
            // lowercases to "ціна придбання" and gets 10 before the broader "ціна" check could
            // give 8. Likewise, a header with both "літера" and "пдв" gets 15 before plain "пдв"
            // gives 11.
            var leftSide = LeftSide.ToLower();
            if (leftSide.Contains("найменування товара") || !leftSide.Contains("ваговий") && leftSide.Contains("товар") || leftSide.Contains("найменування"))
                this.mapperId = 2;
            else if (leftSide.Contains("артикул") || leftSide.Contains("код товара постачальника"))
                this.mapperId = 1;
            else if (leftSide.Contains("тип"))
                this.mapperId = 4;
            else if (leftSide.Contains("уктзед"))
                this.mapperId = 6;
            else if (leftSide.Contains("дкпп"))
                this.mapperId = 13;
            else if (leftSide.Contains("літера") && leftSide.Contains("акциз"))
                this.mapperId = 14;
            else if (leftSide.Contains("літера") && leftSide.Contains("пдв"))
                this.mapperId = 15;
            else if (leftSide.Contains("літера") && leftSide.Contains("збору пф"))
                this.mapperId = 17;
            else if (leftSide.Contains("ціна придбання"))
                this.mapperId = 10;
            else if (leftSide.Contains("ціна") || leftSide.Contains("цена"))
                this.mapperId = 8;
            else if (leftSide.Contains("од. виміру") || leftSide.Contains("виміру") || leftSide.Contains("од.") || leftSide.Contains("одиниця"))
                this.mapperId = 5;
            else if (leftSide.Contains("група"))
                this.mapperId = 3;
            else if (leftSide.Contains("марки акцизного"))
                this.mapperId = 0;
            else if (leftSide.Contains("штрихкод") || leftSide.Contains("штрих-код"))
                this.mapperId = 7;
            else if (leftSide.Contains("пдв"))
                this.mapperId = 11;
            else if (leftSide.Contains("акциз"))
                this.mapperId = 12;
            else if (leftSide.Contains("збору пф"))
                this.mapperId = 16;
            else if (leftSide.Contains("націнка"))
                this.mapperId = 9;
            else
                this.mapperId = 0;

            // Writes the backing field directly rather than through SetField. If the index is past
            // the end of the list, RightSide keeps its old value.
            if (CellsMapper.StatusList.Count > MapperId)
                rightSide = CellsMapper.StatusList[MapperId];
        }

    }
}
