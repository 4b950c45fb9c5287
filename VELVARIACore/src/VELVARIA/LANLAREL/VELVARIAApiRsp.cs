/*
 * Holds a call's result as a success flag, an error text that starts empty, and named output
 * strings.
 */
namespace VELVARIA.LANLAREL
{
    public class VELVARIAApiRsp
    {
        public string ErrorString { get; set; } = string.Empty;

        public VELVARIAApiRsp()
        {
            // Values starts as an empty dictionary, so callers can add outputs without a null
            // check.
            Values = new System.Collections.Generic.Dictionary<string, string>();
        }

        public bool Ret { get; set; }

        /// <summary>
        ///<para>Вихідні значення</para>
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Values { get; set; }
    }
}
