namespace VELVARIA.Crypt {
    /// <summary>
    ///   Клас ресурсу зі строковим типом, для пошуку локалізованих рядків тощо.
    /// </summary>
    // Цей клас створено автоматично засобом StronglyTypedResourceBuilder
    // класу за допомогою таких засобів, як ResGen або Visual Studio.
    // Щоб додати або видалити член, відредагуйте файл .ResX, а потім перезапустіть ResGen
    // з параметром /str або перебудуйте свій проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class CryptErrorsStringRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal CryptErrorsStringRes() {
        }
        
        /// <summary>
        ///   Повертає кешований екземпляр ResourceManager, використаний цим класом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VELVARIA.UniCrypt.CryptErrorsStringRes", typeof(CryptErrorsStringRes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перевизначає властивість CurrentUICulture для поточного потоку
        ///   пошуку ресурсів, для якої використовується цей клас ресурсу зі строковим типом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Невірний сертифікат.
        /// </summary>
        internal static string CRYPT_BAD_CERT {
            get {
                return ResourceManager.GetString("CRYPT_BAD_CERT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Невідповідність контрольної суми.
        /// </summary>
        internal static string CRYPT_BAD_CRC {
            get {
                return ResourceManager.GetString("CRYPT_BAD_CRC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Невірний пароль.
        /// </summary>
        internal static string CRYPT_BAD_PASSWORD {
            get {
                return ResourceManager.GetString("CRYPT_BAD_PASSWORD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Неправильний цифровий підпис.
        /// </summary>
        internal static string CRYPT_BAD_SIGN {
            get {
                return ResourceManager.GetString("CRYPT_BAD_SIGN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Буфер порожній.
        /// </summary>
        internal static string CRYPT_BUFFER_EMPTY {
            get {
                return ResourceManager.GetString("CRYPT_BUFFER_EMPTY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Сертифікат відкритого ключа не прийнятно для зазначеного виду використання.
        /// </summary>
        internal static string CRYPT_CERT_NOT_ALLOWED {
            get {
                return ResourceManager.GetString("CRYPT_CERT_NOT_ALLOWED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Бібліотека {0} не завантажена.
        /// </summary>
        internal static string CRYPT_DLL_NOT_LOADED {
            get {
                return ResourceManager.GetString("CRYPT_DLL_NOT_LOADED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до {0} - {1} - {2}.
        /// </summary>
        internal static string CRYPT_INTERNAL_ERR {
            get {
                return ResourceManager.GetString("CRYPT_INTERNAL_ERR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Зазначена операція не підтримується.
        /// </summary>
        internal static string CRYPT_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("CRYPT_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Помилок немає.
        /// </summary>
        internal static string CRYPT_OK {
            get {
                return ResourceManager.GetString("CRYPT_OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Невірна структура закритого ключа.
        /// </summary>
        internal static string CRYPT_SK_CORRUPT {
            get {
                return ResourceManager.GetString("CRYPT_SK_CORRUPT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Відкритий ключ сертифіката не відповідає закритому ключу.
        /// </summary>
        internal static string CRYPT_SK_NOT_MATCH {
            get {
                return ResourceManager.GetString("CRYPT_SK_NOT_MATCH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Помилка перевірки сертифікату на коректність.
        /// </summary>
        internal static string USC_CHK_ROOT_CERT {
            get {
                return ResourceManager.GetString("USC_CHK_ROOT_CERT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Разногласия по применению алгоритма хеширования TSPSERVER.
        /// </summary>
        internal static string USC_TS_ALG_HASH {
            get {
                return ResourceManager.GetString("USC_TS_ALG_HASH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Ответ из TSPSERVER.
        /// </summary>
        internal static string USC_TS_ANSWER {
            get {
                return ResourceManager.GetString("USC_TS_ANSWER", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Хэш метки времени не соответствует запрошенному.
        /// </summary>
        internal static string USC_TS_DIFHASH {
            get {
                return ResourceManager.GetString("USC_TS_DIFHASH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Помилка використання TSPENC.
        /// </summary>
        internal static string USC_TS_ENC_REQ {
            get {
                return ResourceManager.GetString("USC_TS_ENC_REQ", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Помилка білінгової оболонки.
        /// </summary>
        internal static string USC_TS_ENC_SHELL {
            get {
                return ResourceManager.GetString("USC_TS_ENC_SHELL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до нет данных об алгоритме хеширования.
        /// </summary>
        internal static string USC_TS_NO_HASH {
            get {
                return ResourceManager.GetString("USC_TS_NO_HASH", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Шукає локалізований рядок, подібний до Ошибка проверки на TSPSERVER.
        /// </summary>
        internal static string USC_TS_SOCK {
            get {
                return ResourceManager.GetString("USC_TS_SOCK", resourceCulture);
            }
        }
    }
}
