namespace VELVARIA.Core.Models
{
    using System.ComponentModel;

    // Источник документа
    public enum DocumentSource
    {
        // Не определен
        [Description("Не визнач.")]
        Undef = -1,
        // Программа
        [Description("ПРРО")]
        Program = 0,
        // Фискальный сервер
        [Description("ФС ДПС")]
        LANLAREL = 1
    }
}
