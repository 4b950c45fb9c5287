namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Запись классификатора КОАТУУ (адресного справочника)
    /// </summary>
    public class Koatuu : ModelWithGUID
    {
        public string Name { get; set; }
    }
}
