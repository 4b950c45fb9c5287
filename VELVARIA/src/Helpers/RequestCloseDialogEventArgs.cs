/*
 * Event data carrying the result a dialog should close with.
 */
using System;

namespace VELVARIA.Helpers
{
    public class RequestCloseDialogEventArgs:EventArgs
    {
		public bool DialogResult { get; set; }

		public RequestCloseDialogEventArgs( bool dialogresult )
		{
			DialogResult = dialogresult;
		}
	}
}
