namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Тип товара (Goods.TypeID)
    /// </summary>
    public class GoodsType : ModelWithLong
    {
    }
}
