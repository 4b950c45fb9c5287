/*
 * Maps spreadsheet columns read through NPOI onto import fields identified by the ID_ constants.
 * Assigning Headers builds one CellImportViewModel per column, has each resolve its field, and
 * replaces Records, which raises a change notification. UnmapId, UnmapValue, Exists and IsValid
 * all search Records by MapperId, so they follow whatever mapping Records currently holds.
 * StatusList holds display labels indexed by the same constants.
 */
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;
using NPOI.SS.UserModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;

namespace VELVARIA.Helpers
{
	public class CellsMapper : ViewModelBase
	{
		//EXCEL COLUMNS!
		public const int ID_EMPTY = 0,
			ID_ARTIKUL = 1,
			ID_NAME = 2,
			ID_GROUP = 3,
			ID_TYPE = 4,
			ID_ED_IZMER = 5,
			ID_UKTZED = 6,
			ID_BARCODE = 7,
			ID_PRICE = 8,
			ID_TRADEMARGIN = 9,
			ID_PRICE_IN = 10,
			ID_PDV = 11,
			ID_RATE_ACCIZ = 12,
			ID_DKPP = 13,
			ID_ACCIZ_LETTER = 14,
			ID_PDV_LETTER = 15,
			ID_PENSIONFUND = 16,
			ID_PENSIONFUND_LETTER = 17;
		

		public static List<string> StatusList { get; }

		static CellsMapper()
		{
			StatusList = new List<string>();

			StatusList.Add( "..." );
			StatusList.Add( "Артикул *" );
			StatusList.Add( "Найменування *" );
			StatusList.Add( "Група" );
			StatusList.Add( "Тип" );
			StatusList.Add( "Одиниця виміру *" );
			StatusList.Add( "УКТЗЕД" );
			StatusList.Add( "Штрих-код" );
			StatusList.Add( "Ціна продажу *" );
			StatusList.Add( "Націнка" );
			StatusList.Add( "Ціна придбання" );
			StatusList.Add( "Ставка ПДВ" );
			StatusList.Add( "Ставка акцизн.податку" );
			StatusList.Add( "ДКПП" );
			StatusList.Add( "Літера для акциз.податку" );
			StatusList.Add( "Літера ПДВ" );

			// Keeps the label list aligned with the constants: if the entry at ID_RATE_ACCIZ (12)
			// is not the excise rate label, the type initializer throws.
			if( StatusList[ ID_RATE_ACCIZ ] != "Ставка акцизн.податку" )
			{
				throw new Exception( "Порушено зв'язки між даними" );
			}
		}


		private Dictionary<int, string> headers = new Dictionary<int, string>();

		public Dictionary<int, string> Headers
		{
			get { return headers; }
			// Every assignment rebuilds Records from the new dictionary, whose keys are column
			// indexes and whose values are header texts.
			set
			{
				headers = value;

				ObservableCollection<CellImportViewModel> collection = new ObservableCollection<CellImportViewModel>();

				foreach( var item in headers )
				{
					var model = new CellImportViewModel( item.Value, item.Key );
					model.ResolveColumn();
					collection.Add( model );
				}

				Records = collection;
			}
		}

		private ObservableCollection<CellImportViewModel> _records = new ObservableCollection<CellImportViewModel>();

		public ObservableCollection<CellImportViewModel> Records
		{
			get { return _records; }
			set
			{
				SetField( ref _records, value, nameof( Records ) );
			}
		}




		private int?[] cells_to_id = new int?[ 8 ];





		public CellsMapper()
		{

		}


		/// <summary>
		/// Resets the backing field, not the property, so Records is set to an empty collection
		/// directly instead of being rebuilt from headers.
		/// </summary>
		public void Clear()
		{
			headers = new Dictionary<int, string>();

			Records = new ObservableCollection<CellImportViewModel>();

			OnPropertyChanged( "Records " );
		}



		/// <summary>
		/// Returns null when the code is unmapped or the row has no such cell; all leading and
		/// trailing double quotes are stripped, e.g. "ABC" yields ABC.
		/// </summary>
		public string UnmapValue( int code, IRow row )
		{
			int cellId = UnmapId( code );
			if( cellId < 0 )
				return null;

			var cell = row.GetCell( cellId );
			if( cell == null )
				return null;

			return cell.ToString().TrimStart( '"' ).TrimEnd( '"' );
		}

		/// <summary>
		/// Returns the column of the first record mapped to the code, or -1 when none is.
		/// </summary>
		public int UnmapId( int code )
		{
			foreach( CellImportViewModel item in Records )
			{
				if( item.MapperId == code )
					return item.ColumnId;
			}

			return -1;
		}

		/// <summary>
		/// IsValid uses this count to detect both missing and duplicated mappings.
		/// </summary>
		public int Exists( int code )
		{
			int r = 0;

			foreach( CellImportViewModel item in Records )
			{
				if( item.MapperId == code )
					r++;
			}

			return r;
		}

		/// <summary>
		/// Name, article, sale price and unit must each map to exactly one column, and at least one
		/// header must exist; two columns on ID_PRICE give false.
		/// </summary>
		public bool IsValid()
		{
			if( Exists( ID_NAME ) != 1 )
				return false;
			if( Exists( ID_ARTIKUL ) != 1 )
				return false;
			if( Exists( ID_PRICE ) != 1 )
				return false;
			if( Exists( ID_ED_IZMER ) != 1 )
				return false;

			return headers.Keys.Count > 0;
		}


	}
}
