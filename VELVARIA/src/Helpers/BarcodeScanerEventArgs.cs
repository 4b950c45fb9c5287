/*
 * Carries a scanned barcode text to event handlers, with flags for clearing the input field and
 * whether Enter was pressed.
 */
using System;

namespace VELVARIA.Helpers
{
	public class BarcodeScanerEventArgs : EventArgs
	{
		public bool needClearField;
		public bool isPresedEnter;
		public string BarcodeText;
		public BarcodeScanerEventArgs( bool isNeedClearField, bool isPresedEnter, string scanedBarcode = ""  )
		{
			needClearField = isNeedClearField;
			this.isPresedEnter = isPresedEnter;
			BarcodeText = scanedBarcode;
		}
	}
}
