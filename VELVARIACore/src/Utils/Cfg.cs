/*
 * Holds application settings as strings in one shared AppConfig, which Cfg's static constructor
 * creates before App is first read. Each property reads its key from the public mPrm dictionary
 * and falls back to a default when the value is missing or empty. The setters only store the
 * value, so setting an API address to null or empty brings back its built-in default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VELVARIA.Core.Utils
{
    public static class Cfg
    {
        static Cfg()
        {
            if (App == null)
            {
                App = new AppConfig();
            }
        }

        public static AppConfig App { get; }
    }

    public class AppConfig
    {
        public Dictionary<string, string> mPrm = new Dictionary<string, string>();

        public string DataPath
        {
            get
            {
                // A stored value that is only whitespace counts as missing here. The API keys
                // below check only for null or empty.
                var val = mPrm.ContainsKey("dataPath") ? mPrm["dataPath"] as string : string.Empty;
                if (!string.IsNullOrWhiteSpace(val))
                {
                    // Environment variables are expanded on every read, and the stored text stays
                    // unexpanded.
                    return Environment.ExpandEnvironmentVariables(val);
                }

                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (path != null && path.Length > 0)
                {
                    // With no stored value, reading DataPath changes the process current directory
                    // to the assembly folder and then caches that folder as dataPath. If the
                    // folder name is empty, whatever directory is current gets cached instead.
                    Environment.CurrentDirectory = path;
                }

                mPrm["dataPath"] = Environment.CurrentDirectory;
                return Environment.CurrentDirectory;
            }

            set => mPrm["dataPath"] = value;
        }

        public string ApiCmd
        {
            get
            {
                var val = mPrm.ContainsKey("apiCmd") ? mPrm["apiCmd"] as string : string.Empty;
                if (string.IsNullOrEmpty(val))
                {
                    val = "https://fs.tax.gov.ua:8643/fs/cmd";
                }

                return val;
            }

            set => mPrm["apiCmd"] = value;
        }

        public string ApiDoc
        {
            get
            {
                var val = mPrm.ContainsKey("apiDoc") ? mPrm["apiDoc"] as string : string.Empty;
                if (string.IsNullOrEmpty(val))
                {
                    val = "https://fs.tax.gov.ua:8643/fs/doc";
                }

                return val;
            }
            set => mPrm["apiDoc"] = value;
        }

        public string ApiPck
        {
            get
            {
                var val = mPrm.ContainsKey("apiPck") ? mPrm["apiPck"] as string : string.Empty;
                if (string.IsNullOrEmpty(val))
                {
                    val = "https://fs.tax.gov.ua:8643/fs/pck";
                }

                return val;
            }
            set => mPrm["apiPck"] = value;
        }
    }
}
