namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Values of Goods.Status, which is stored as a number (see the comment on Goods.Status).
    /// </summary>
    public static class GoodsStatus
    {
        public const int Normal = 0;

        /// <summary>
        /// Goods added from a search without a price.
        /// </summary>
        public const int Temp = 3;
    }
}
