namespace VELVARIA.Helpers
{
    /// <summary>
    /// A printer's receipt margins in millimetres, kept per print queue in the
    /// "PrintMarginSettings" local storage; all zero means no margins are applied.
    /// </summary>
    public class PrinterPropertiesModel
    {
        public double LeftMargin { get; set; }

        public double RightMargin { get; set; }

        public double TopMargin { get; set; }

        public double BottomMargin { get; set; }
    }
}
