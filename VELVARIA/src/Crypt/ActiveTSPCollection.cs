using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;

namespace VELVARIA.Crypt
{
    public enum TspAuthType
    {
        AuthTypeNone
    }

    /// <summary>
    /// A timestamp (TSP) server: its address, port, how it authenticates and the fingerprint of
    /// its certificate.
    /// </summary>
    [Serializable]
    public class ENTSP
    {
        public string URL { get; set; }
        public TspAuthType AuthType { get; set; }
        public int Port { get; set; }
        public string Fingerprint { get; set; }
    }

    /// <summary>
    /// The TSP servers listed in config\tsplist.json under the data folder (a JSON array of
    /// ENTSP), and the addresses of those that answered the last availability check. TspRequest
    /// takes servers from the active list and drops the ones that fail.
    /// </summary>
    public class ActiveTSPCollection : List<ENTSP>
    {
        private const string TSPLISTFILENAME = @"config\tsplist.json";

        public static ActiveTSPCollection Instance { get; } = new ActiveTSPCollection();

        private List<string> _Active = new List<string>();

        public List<string> GetActive()
        {
            return _Active;
        }

        /// <summary>
        /// Replaces the list with the file's content; a missing or unreadable file leaves it empty.
        /// </summary>
        public void LoadListTSPFromFile()
        {
            Clear();
            var fileName = Path.Combine(Cfg.App.DataPath, TSPLISTFILENAME);
            try
            {
                if (File.Exists(fileName))
                    AddRange(JsonConvert.DeserializeObject<List<ENTSP>>(File.ReadAllText(fileName)) ?? new List<ENTSP>());
            }
            catch (Exception ex)
            {
                Logger.LogException("ActiveTSPCollection.LoadListTSPFromFile", ex);
            }
        }

        public void RecheckAvailability()
        {
            var srv = ServiceLocator.Get<IUniCryptSrvReq>();
            _Active = this.Where(t => srv.IsTspServerAvailable(0, t.URL, t.Port)).Select(t => t.URL).ToList();
        }
    }
}
