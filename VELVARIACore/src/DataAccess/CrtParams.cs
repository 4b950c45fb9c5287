/*
 * Stores named text parameters per cash register in the CrtParam table, keyed by the register's
 * fiscal number and the parameter name. Names are trimmed and upper-cased before every read and
 * write, so lookups ignore case and surrounding spaces. Each call runs its database work on a pool
 * task and blocks with Wait until it finishes, so callers get plain synchronous results.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using SQLite;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess
{
  public  class CrtParams : ICrtParams
    {


        public bool GetCrtParam(long fiscalNumberRRO ,string prmName,out string prmVal)
        {

            var prmType = string.Empty;
            // The type is read as well but thrown away.
            return GetCrtParam( fiscalNumberRRO,  prmName, out prmVal, out prmType);
        }

        public bool GetCrtParam(long fiscalNumberRRO, string prmName, out string prmVal, out string prmType)
        {
        
           bool ret = false;
            string _prmVal = string.Empty;
            string _prmType = string.Empty;

            Task.Run(async () =>
           {
               var conn = DBConnect.GetConnectionAsync();

               prmName = prmName.Trim().ToUpper();
               // If several rows share the key, only the first returned row is used.
               var lst = await conn.Table<CrtParam>().Where(prm => prm.CashID == fiscalNumberRRO && prm.ParamName == prmName).ToListAsync();

               // On no match the out values stay empty strings and the result is false.
               if (lst != null && lst.Count > 0)
               {  
                   _prmVal = lst[0].Val;
                   _prmType = lst[0].Type;
                   ret = true;
               }
         
               await conn.CloseAsync();
           }).Wait();
            prmVal = _prmVal;
            prmType = _prmType;
           return ret;
        }


        public bool SetCrtParam(long fiscalNumberRRO, string prmName, object prmVal)
        {
            if ((prmVal == null))
            {
                return false;
            }

            // The type is stored as the full .NET type name, for example "System.Int32", which the
            // other overload upper-cases.
            string paramType = prmVal.GetType().ToString();

            string strVal = prmVal.ToString();

            if (paramType == "System.Byte[]")
            {
                // Byte arrays are saved as hyphen-separated hex pairs, so bytes 0x0A and 0xFF
                // become "0A-FF".
                strVal = BitConverter.ToString((byte[])prmVal);
            }

            return SetCrtParam( fiscalNumberRRO,  prmName,  strVal, paramType);
        }

        public bool SetCrtParam(long fiscalNumberRRO, string prmName,  string prmVal,   string prmType )
        {
            bool ret = false;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                prmName = prmName.Trim().ToUpper();
                prmType = prmType.Trim().ToUpper();
                prmVal = prmVal.Trim();

                // Looks up the key first to choose between updating the existing row and inserting
                // a new one.
                var lst = await conn.Table<CrtParam>().Where(prm => prm.CashID == fiscalNumberRRO && prm.ParamName == prmName).ToListAsync();
                string q=string.Empty;
                object[] args;
                if (lst != null && lst.Count > 0)
                {
                    q = "update CrtParam set VAL = ?, TYPE = ? where CASHID = ? AND PARAMNAME = ?";
                    args = new object[] { prmVal, prmType, fiscalNumberRRO, prmName };
                }
                else{
                     q = "insert into CrtParam(CASHID,PARAMNAME,VAL,TYPE) VALUES(?, ?, ?, ?)";
                     args = new object[] { fiscalNumberRRO, prmName, prmVal, prmType };
                }
                // A failing statement is caught here, so the method returns false instead of
                // throwing.
                try
                {
                    await conn.ExecuteAsync(q, args);
                    ret = true;
                }
                catch
                {
                }
                await conn.CloseAsync();
               
            }).Wait();

      

            return ret;
        }
    }
}
