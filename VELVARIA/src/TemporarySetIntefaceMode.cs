/*
 * Scoped switch of MainData.NoInterfaceMode: the constructor saves the current value and sets the
 * flag to the inverse of its argument, and Dispose restores the saved value, so nested scopes must
 * be disposed in reverse order.
 */
using System;
using VELVARIA.Core.Infrastructure;

namespace VELVARIA
{
    public class TemporarySetIntefaceMode : IDisposable
    {
        private bool oldNoIntefaceMode;
        private static object locker = new object();
        public TemporarySetIntefaceMode(bool isSetInterfaceMode)
        {
            //на время 
            lock (locker)
            {
                oldNoIntefaceMode = MainData.NoInterfaceMode;
                MainData.NoInterfaceMode = !isSetInterfaceMode;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            lock (locker)
            {
                MainData.NoInterfaceMode = oldNoIntefaceMode;
            }
        }

        #endregion
    }
}
