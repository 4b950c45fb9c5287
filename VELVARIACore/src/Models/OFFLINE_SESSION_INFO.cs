namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Параметры офлайн-сессии РРО, полученные от фискального сервера; ID - номер офлайн-сессии
    /// </summary>
    public class OFFLINE_SESSION_INFO : ModelWithLong
    {
        public long RROID { get; set; }

        public long SEED { get; set; }

        public long NEXTLOCALNUM { get; set; }

        public long NEXTOFFLINELOCALNUM { get; set; }

        public int? DURATION { get; set; }

        public int? MONTHLYDURATION { get; set; }

        /// <summary>
        /// Состояние РРО на сервере, сериализованное в JSON
        /// </summary>
        public string RROSTATE { get; set; }
    }
}
