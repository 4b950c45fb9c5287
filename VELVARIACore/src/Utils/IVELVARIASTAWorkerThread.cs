/*
 * Declares a worker that runs actions and is started, checked and stopped explicitly.
 */
using System;

namespace VELVARIA.Core.Utils
{
  public interface IVELVARIASTAWorkerThread
  {
      void RunAction(Action act);
    bool IsStarted();
    void Start();
    void Stop();
  }
}
