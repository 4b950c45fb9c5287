/*
 * Declares delegate types for byte-array transforms, bool-returning user prompts, running an
 * Action with wait text, and producing a DocumentSource.
 */
using VELVARIA.Core;
using VELVARIA.Core.Models;
using System;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Callers that omit isSetTimeStamp pass false; delegate default values are filled in at the
    /// call site.
    /// </summary>
    public delegate byte[] SignFunc(byte[] data, bool isSetTimeStamp = false);
    public delegate byte[] UnSignFunc(byte[] data);
    public delegate bool UserMessageCallbackFunc(string message);
    public delegate bool UserQueryBoxCallbackFunc(string message, int imgType = 64, bool OkWithTimeNotQuestion = false);
    public delegate bool UserRunActionWithWaitBoxCallbackFunc(Action action, string strWaitText);
    public delegate DocumentSource _GetDocumentSource();
}
