/*
 * Returns a fiscal register from offline to online mode by uploading the documents it stored while
 * offline. Run is the entry point: it reads the server state, signs the stored begin-offline check
 * in MakeXMLForBeginOffline and creates a signed end-offline check in MakeDocForEndOffline. It
 * then loads batches from Store, uploads each in chunks with Send, and signs the pending Z report
 * with ProcessZRep. The fields _Lst, _ZRepUid and _ZRepLocalNum hold the current batch and are
 * shared by Run, Send and ProcessZRep. FinalizeProc saves the register state and resets the
 * offline counters; ForceFinalizeOfflineProc uses it to close a session without uploading. On
 * failure Run deletes the end-offline check so its numbers are reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;

namespace VELVARIA.LANLAREL
{
  public class LANLARELReturnToOnline
  {
    /// <summary>
    /// Maximum number of documents framed into one package sent by Send.
    /// </summary>
    private const int ChunkSize = 50;
    /// <summary>
    /// Current batch from Store.GetDocsToPack. Each pass of Run's loop replaces it, and Send reads
    /// it.
    /// </summary>
    private List<StoredDoc> _Lst;
    /// <summary>
    /// Uid of the Z report that closes the current batch, set by GetDocsToPack. When it is null,
    /// ProcessZRep returns false and Run's loop stops.
    /// </summary>
    private Guid? _ZRepUid;
    private long _ZRepLocalNum;
    private IReportEngine reportEngine;
    /// <summary>
    /// Set by MakeXMLForBeginOffline when the document before the begin-offline check must not be
    /// revoked.
    /// </summary>
    public bool IsDuplServiceReceipt = false;
    /// <summary>
    /// Set by Send when the server answers a chunk with a pack response. After the loop, Run treats
    /// only this flag as success.
    /// </summary>
    public bool IsSendAllOfflineReceipts = false;

    public LANLARELReturnToOnline()
    {
      // The report engine resolved here is used by MakeZRepXML when no last-shift totals are
      // available.
      reportEngine = ServiceLocator.Get<IReportEngine>();
    }

    /// <summary>
    /// Reads the server state for the register. A session id or seed left null falls back to the
    /// current register state. A null state becomes an exception, so callers never get null back.
    /// </summary>
    private static CmdCashRegisterStateResp GetRROSttByRetToOnline(long RRONumFiscal, bool autoSaveStt = false,
      long? OfflineSessionId = null, long? OfflineSeed = null)
    {
      var stt = LANLARELApi.GetRRODFSState(RRONumFiscal, autoSaveStt,
        OfflineSessionId ?? LANLARELApi.CurrentRegister.RROState?.OfflineSessionId,
        OfflineSeed ?? LANLARELApi.CurrentRegister.RROState?.OfflineSeed);
      if (stt == null)
        throw new Exception("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");

      return stt;
    }

    /// <summary>
    /// Runs only when there is no message, or when the server's message says the package did not
    /// start with the begin-offline document. In that case, a begin-offline check whose OrderNum is
    /// below the server's next local number means the server already holds documents at that
    /// position. Example: begin check 120 and server next number 125 make it throw.
    /// </summary>
    private void ThrowIfOfflineUsingRROInOtherComputers(string msgExcept, long sttNextLocalNum)
    {
      if (String.IsNullOrEmpty(msgExcept) ||
          msgExcept.Contains("Першим у пакеті документів офлайн сесії повинен бути документ типу \"Початок офлайн сесії\""))
      {
        var beginOfflineCheckUID = Store.GetUIDToBeginOfflineCheck(LANLARELApi.CurrentRegister.RROState.OfflineSessionId);
        if (beginOfflineCheckUID != null && beginOfflineCheckUID != Guid.Empty)
        {
          var beginCheck = Store.GetCheck(beginOfflineCheckUID.Value);
          if (beginCheck.OrderNum < sttNextLocalNum)
            throw new Exception(
              "Неможливо повернутися до режиму онлайн, оскільки, під час роботи в офлайн режимі на даному пристрої, одночасно здійснювалась робота на інших пристроях");
        }
      }
    }

    public void Run()
    {
      LANLARELCheck offlineNextCheck = null;
      CmdCashRegisterStateResp curRROstt = null;

      try
      {
        // Without both the register and its state there is nothing to return from, so the method
        // logs and leaves without throwing.
        if (LANLARELApi.CurrentRegister.RRO == null || LANLARELApi.CurrentRegister.RROState == null)
        {
          Logger.LogError("Не вдалося повернутися до онлайн, так як посилання на поточну кассу дорівнює нулю");
          return;
        }

        var firmEngine = ServiceLocator.Get<IFirmEngine>();
        var shiftEngine = ServiceLocator.Get<IShiftEngine>();
        var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
        // The session id is captured before any step can replace RROState, because FinalizeProc
        // replaces it when Send gets a pack response. This keeps later store calls aimed at the
        // same session. .Value throws if no session is set, and the general handler below catches
        // that.
        var rroOfflineSessionId = LANLARELApi.CurrentRegister.RROState.OfflineSessionId.Value;
        var rroOfflineSeed = LANLARELApi.CurrentRegister.RROState.OfflineSeed.Value;
        var rroNumFiscal = LANLARELApi.CurrentRegister.RRO.NumFiscal;
        curRROstt = GetRROSttByRetToOnline(rroNumFiscal);
        if (curRROstt == null)
        {
          Logger.LogError("Не вдалося відновити онлайн сесію.\nЗник зв'язок с сервером ФСКО під час передачі офлайн пакету.");
          throw new Exception("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");
        }

        // Sending starts at the first local number the server does not yet have.
        LANLARELApi.CurrentRegister.RROState.NextLocalNumForSend = curRROstt.NextLocalNum;
        if (LANLARELApi.CurrentRegister.RROState.OfflineNextLocalNum != null)
          LANLARELApi.SetNextOfflineCheckNum((long) LANLARELApi.CurrentRegister.RROState.OfflineNextLocalNum);
        // The order matters: the begin-offline check must be signed before the end-offline check
        // is created and before any batch is read. If the begin check is missing, a
        // ClientDataError with DataAbsent is raised here, and the handler below catches it.
        MakeXMLForBeginOffline(curRROstt);
        offlineNextCheck = MakeDocForEndOffline();
        var count = 0;
        while (true)
        {
          _Lst = Store.GetDocsToPack(LANLARELApi.CurrentRegister.RROState.NextLocalNumForSend,
            LANLARELApi.CurrentRegister.RRO.NumFiscal, rroOfflineSessionId, out _ZRepUid, out _ZRepLocalNum);
          // A batch holding only the begin-offline check while a Z report is pending is not
          // uploaded. Only the Z report is signed, then the batch is read again.
          if (_Lst.Count == 1 && _ZRepUid != null &&
              _Lst.First().DocClass == LANLARELDocumentClass.Check &&
              _Lst.First().CheckDocType == LANLARELCheckDocumentType.OfflineBegin)
          {
            ProcessZRep(rroNumFiscal);
            count++;
            continue;
          }
          // Send uploads the batch first. ProcessZRep then signs the Z report that ends it, and
          // the next batch starts at that report's local number. The loop ends once a batch has no
          // Z report or signing fails.
          Send();
          var result = ProcessZRep(rroNumFiscal);
          if (!result) break;
          LANLARELApi.CurrentRegister.RROState.NextLocalNumForSend = _ZRepLocalNum;
          count++;
        }
        if (IsSendAllOfflineReceipts)
        {
          // On success, every receipt and Z report of the captured session is marked as sent with
          // its stored XML dropped, and the register leaves offline mode.
          Store.UpdateReceiptSentPrzAndDelXML(rroOfflineSessionId);
          Store.UpdateZreportSentPrzAndDelXML(rroOfflineSessionId);
          LANLARELApi.CurrentRegister.BeginOfflineCheckUID = Guid.Empty;
          LANLARELApi.CurrentRegister.OfflineMode = false;
          _Lst.Where(i => i.DocClass == LANLARELDocumentClass.ZRep).Select(i => i.UID).ToList();
          _Lst.Where(i => i.DocClass == LANLARELDocumentClass.Check).Select(i => i.UID).ToList();
        }
        else
        {
          // Any outcome without a pack response is a failure. An empty batch first gets the
          // other-devices check, which can replace the generic message with a more specific one.
          if (_Lst.Count == 0)
          {
            long _sttNextLocalNum;
            if (curRROstt != null)
              _sttNextLocalNum = curRROstt.NextLocalNum;
            else
              _sttNextLocalNum = 0;
            ThrowIfOfflineUsingRROInOtherComputers(null, _sttNextLocalNum);
          }
          throw new Exception("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");
        }
      }
      catch (ClientDataError e) when (e.Code == ClientErrorCode.DataAbsent)
      {
        FinalizeProc(null, curRROstt);
      }
      catch (ServerDataError e)
      {
        Logger.LogException(e);
        long _sttNextLocalNum;
        if (curRROstt != null)
          _sttNextLocalNum = curRROstt.NextLocalNum;
        else
          _sttNextLocalNum = 0;
        // The other-devices check runs before cleanup, so its message takes precedence over the
        // server's.
        ThrowIfOfflineUsingRROInOtherComputers(e.Message, _sttNextLocalNum);
        // Removes the end-offline check made earlier and rewinds the numbering, so a later attempt
        // creates it again with the same numbers.
        DeleteOfflineCloseCheck(offlineNextCheck);
        throw new ServerDataError(e.Code, e.Message);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        long _sttNextLocalNum;
        if (curRROstt != null)
          _sttNextLocalNum = curRROstt.NextLocalNum;
        else
          _sttNextLocalNum = 0;
        ThrowIfOfflineUsingRROInOtherComputers(e.Message, _sttNextLocalNum);
        DeleteOfflineCloseCheck(offlineNextCheck);
        // The connection message that MakeXMLForBeginOffline raises is rethrown as the generic
        // message. Any other message is passed on unchanged.
        if (e.Message != "Відсутній зв'язок з фіскальним сервером")
          throw e;
        else
          throw new Exception("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");
      }

      Logger.LogInfo("Офлайн чеки передано успішно. Перехід в онлайн режим");
    }

    /// <summary>
    /// Reads the check's order number and parsed offline number before deleting it by session id
    /// (-1 when OFLSID is null). Both counters are then set back so the deleted numbers are issued
    /// again. A null check, which MakeDocForEndOffline returns when signing fails, does nothing.
    /// </summary>
    private void DeleteOfflineCloseCheck(LANLARELCheck check)
    {
      if (check != null)
      {
        var check_OrderNum = check.OrderNum;
        var check_OrderTaxNum_LocalOfflineNum = LANLARELApi.ParseLocalOfflineNum(check.OrderTaxNum);
        ServiceLocator.Get<IReceiptEngine>().DeleteOfflineEndReceipt(check.OFLSID ?? -1);
        LANLARELApi.SetNextCheckNum(check_OrderNum);
        LANLARELApi.SetNextOfflineCheckNum(check_OrderTaxNum_LocalOfflineNum);
      }
    }

    /// <summary>
    /// Returns false when there is no pending Z report or signing fails. The Z report's signed
    /// bytes feed the hash chain, so the document right after it, at orderNum + 1, is re-signed
    /// with PrevDocHash set to the hash of those bytes. Example: Z report at 57 causes document 58
    /// to be re-signed.
    /// </summary>
    private bool ProcessZRep(long RRONumFiscal)
    {
      if (_ZRepUid == null) return false;
      var xml = MakeZRepXML((Guid) _ZRepUid, RRONumFiscal, out var orderNum);
      var signed = LANLARELApi.SignData(xml);
      if (signed == null) return false;
      // The signed report is stored under the Z report uid passed as ShiftId, with the flag set to
      // true. The next check below is stored by DBId with the flag false.
      Store.UpdateCheckXml(new LANLARELCheck() {ShiftId = (Guid) _ZRepUid, XML = signed}, true);
      var guid = Store.GetCheckGuid(orderNum + 1, RRONumFiscal);
      if (guid != null)
      {
        var check = Store.GetCheck((Guid) guid);
        check.PrevDocHash = LANLARELApi.GetHash(signed);
        check.OrderTaxNum = LANLARELApi.MakeOfflineNum(check);
        check.Offline = true;
        var checkSigned = LANLARELApi.SignData(check.WriteByteArray());
        Store.UpdateCheckXml(new LANLARELCheck() {DBId = check.Uid, XML = checkSigned}, false);
      }

      return true;
    }

    /// <summary>
    /// Marks the session as sending, then sends _Lst in packages of ChunkSize. Example: 120
    /// documents make 120/50 = 2 full chunks plus 1 for the remainder of 20, so 3 packages covering
    /// 0–49, 50–99 and 100–119.
    /// </summary>
    private void Send()
    {
      Store.SetStartSend(LANLARELApi.CurrentRegister.RROState.OfflineSessionId, true);
      var start = 0;
      var i = 1;
      var count = _Lst.Count / ChunkSize + (_Lst.Count % ChunkSize > 0 ? 1 : 0);
      var bytePart = new List<byte[]>();
      while (i <= count)
      {
        var k = start;
        var _end = Math.Min(_Lst.Count - start, ChunkSize) + start;
        for (; k < _end; k++)
        {
          var item = _Lst[k];
          // Each document is framed as a 4-byte length in platform byte order, followed by its XML
          // bytes. Documents without XML are skipped.
          if (item.XML != null)
          {
            bytePart.Add(BitConverter.GetBytes(item.XML.Length));
            bytePart.Add(item.XML);
          }
        }

        var ticket = LANLARELApi.SendChunk(new LANLARELPackage(bytePart.SelectMany(a => a).ToArray()));
        // An unsent chunk aborts the upload at once, and Run's handlers roll back the end-offline
        // check.
        if (!ticket.Sent)
        {
          Logger.LogError("Не вдалося відновити онлайн сесію.\nЗник зв'язок с сервером ФСКО під час передачі офлайн пакету.");
          throw new Exception("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");
        }

        // A pack response marks the whole upload as done. FinalizeProc then replaces
        // CurrentRegister.RROState with the server state.
        if (ticket.PackResp != null)
        {
          IsSendAllOfflineReceipts = true;
          FinalizeProc(ticket);
        }

        i++;
        // The next chunk starts where this one ended, and the buffer is cleared so frames do not
        // carry over.
        start = _end;
        bytePart.Clear();
      }
    }

    /// <summary>
    /// Signs and stores the begin-offline check once. A check that already has XML or was sent
    /// returns early, so the checks below run only on the first attempt.
    /// </summary>
    private void MakeXMLForBeginOffline(CmdCashRegisterStateResp stt)
    {
      var beginOfflineCheckUID = Store.GetUIDToBeginOfflineCheck(LANLARELApi.CurrentRegister.RROState.OfflineSessionId);
      if (beginOfflineCheckUID != null && beginOfflineCheckUID != Guid.Empty)
      {
        var beginCheck = Store.GetCheck(beginOfflineCheckUID.Value);
        if (beginCheck == null)
          return;
        if (beginCheck.XML != null || beginCheck.Sent)
          return;
        var receiptEngine = ServiceLocator.Get<IReceiptEngine>();
        var reportEngine = ServiceLocator.Get<IReportEngine>();
        string msgExcept = string.Empty;

        beginCheck.Offline = true;
        // The check starts by revoking the last online document only when it sits exactly at the
        // server's next number.
        beginCheck.RevokeLastOnlineDoc = beginCheck.OrderNum == stt.NextLocalNum;
        // When the check is ahead of the server, the local store is searched for a receipt or
        // report at the server's last number (NextLocalNum - 1). If neither exists locally, the
        // document is revoked. Example: server next 100, begin check 102, no local document 99.
        if (!beginCheck.RevokeLastOnlineDoc && beginCheck.OrderNum > stt.NextLocalNum)
        {
          Core.Models.Report report = null;
          Core.Models.Receipt receipt = null;
          receipt = receiptEngine.GetReceiptsByLocalNumber(stt.NextLocalNum - 1,
            LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0, true);
          if (receipt == null)
          {
            report = reportEngine.GetReportByLocalNumber(stt.NextLocalNum - 1,
              LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0, true);
          }

          if (report == null && receipt == null)
          {
            beginCheck.RevokeLastOnlineDoc = true;
          }
        }

        if (beginCheck.RevokeLastOnlineDoc)
        {
          // The document to revoke is fetched from the server, first as a check and then as a Z
          // report. If neither is found, the connection message raised here is later renamed by
          // Run.
          dynamic checkFromFSKO = LANLARELApi.GetCheckFromFSKO(
            LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0, stt.NextLocalNum - 1, null, LANLARELDocumentClass.Check, true);
          if (checkFromFSKO == null)
            checkFromFSKO = LANLARELApi.GetCheckFromFSKO(LANLARELApi.CurrentRegister.RRO?.NumFiscal ?? 0, stt.NextLocalNum - 1,
              null, LANLARELDocumentClass.ZRep, true);
          if (checkFromFSKO == null)
            throw new Exception("Відсутній зв'язок з фіскальним сервером");
          if (checkFromFSKO is Core.Models.Receipt)
          {
            Core.Models.Receipt check = checkFromFSKO;
            Core.Models.Receipt receipt = receiptEngine.GetRecord(check.ID);
            // An open-shift or close-shift receipt, or a receipt missing locally or tied to
            // another offline session, is not revoked. IsDuplServiceReceipt is set instead.
            if (check.DocType == LANLARELCheckDocumentType.OpenShift ||
                check.DocType == LANLARELCheckDocumentType.CloseShift ||
                !(receipt != null && receipt?.OflsID == stt.OfflineSessionId))
            {
              beginCheck.RevokeLastOnlineDoc = false;
              IsDuplServiceReceipt = true;
            }
          }
          else if (checkFromFSKO is Core.Models.Report)
          {
            Core.Models.Report zRep = checkFromFSKO;
            var rep = reportEngine.GetReportID(zRep.ID);
            // A server Z report with no local record means the shift was closed elsewhere. The
            // error is held back until the check is stored.
            if (rep == null)
            {
              msgExcept =
                "Зміна була закрита на іншому пристрої,\nпід час роботи офлайн сесії на поточному пристрої.\nОфлайн чеки зареєструвати неможливо";
            }
          }
        }
        else if(beginCheck.OrderNum < stt.NextLocalNum)
        {
          msgExcept = "Неможливо повернутися до режиму онлайн, оскільки, під час роботи в офлайн режимі на даному пристрої, одночасно здійснювалась робота на інших пристроях";
        }

        // If signing fails, the method returns silently, without storing or raising any held-back
        // error.
        var signed = LANLARELApi.SignData(beginCheck.WriteByteArray(), false);
        if (signed == null)
          return;
        beginCheck.XML = signed;
        // The signed check is saved before the held-back error is thrown, so a retry takes the
        // early return above.
        Store.UpdateCheckXml(beginCheck, false);
        if (msgExcept != string.Empty)
          throw new Exception(msgExcept);
      }
      else
        throw new ClientDataError(ClientErrorCode.DataAbsent,
          "Відсутні дані про відкриття офлайн режиму, база пошкоджена");
    }

    /// <summary>
    /// Deletes any earlier end-offline check of the session and rewinds the counters to its
    /// numbers, so repeated calls do not pile up end checks. The new check's number is ordNum or
    /// the last stored order number + 1. Example: last 340 gives an end check at 341 and sets the
    /// next check number to 342.
    /// </summary>
    private static LANLARELCheck MakeDocForEndOffline(DateTime? lastDateTime = null, long? ordNum = null)
    {
      var deleted = Store.DeleteEndOfflineCheckAndReturnNum(LANLARELApi.CurrentRegister.RROState.OfflineSessionId);

      if (deleted != null)
      {
        LANLARELApi.SetNextCheckNum(deleted.Item1);
        var parsed = LANLARELApi.ParseLocalOfflineNum(deleted.Item2);
        if (parsed > 0)
          LANLARELApi.SetNextOfflineCheckNum(parsed);
      }

      var orderNum = ordNum ?? Store.GetLastOrderNum(LANLARELApi.CurrentRegister.RRO.NumFiscal) + 1;
      var shiftId = Store.GetLastShiftId(LANLARELApi.CurrentRegister.RRO.NumFiscal, out _, true);
      var check = LANLARELApi.MakeOfflineSessionCkeck(LANLARELCheckDocumentType.OfflineEnd, DateTime.Now, shiftId, orderNum);
      var signed = LANLARELApi.SignData(check.WriteByteArray());
      // A signing failure returns null without storing anything or advancing the counter.
      if (signed == null) return null;
      check.XML = signed;
      Store.AddServiceCheck(check);
      LANLARELApi.SetNextCheckNum(orderNum + 1);
      Logger.LogDebug($"after SetNextCheckNum. orderNum={orderNum} ");
      return check;
    }

    /// <summary>
    /// Builds an end-offline check at orderNum and sends it alone, framed like Send's chunks. A
    /// pack response finalizes the session.
    /// </summary>
    public static void SendDocForEndOffline(DateTime lastDocDate, long orderNum)
    {
      var check = MakeDocForEndOffline(lastDocDate, orderNum);
      var ticket = LANLARELApi.SendChunk(
        new LANLARELPackage(new List<byte[]>()
        {
          BitConverter.GetBytes(check.XML.Length), check.XML,
        }.SelectMany(a => a).ToArray()));
      if (!ticket.Sent)
      {
        Logger.LogError("Не вдалося відновити онлайн сесію.\nЗник зв'язок с сервером ФСКО під час передачі офлайн пакету.");
        throw new Exception("Не вдалося відновити режим онлайн.\nВідсутній зв’язок з сервером ФСКО");
      }

      if (ticket.PackResp != null)
        FinalizeProc(ticket);
    }

    /// <summary>
    /// Returns unsigned bytes, and ProcessZRep signs them. PrevDocHash chains to the stored XML of
    /// the previous document (OrderNum - 1). With last-shift totals the report is filled from them
    /// and marked Offline; otherwise the report engine fills it.
    /// </summary>
    private byte[] MakeZRepXML(Guid uid, long RRONumFiscal, out long orderNum)
    {
      byte[] xml = null;
      var t = LANLARELApi.GetLastShiftTotals();
      var zrep = Store.GetZReport(uid);
      orderNum = zrep.OrderNum;
      if (t?.Totals != null)
      {
        zrep = Store.FillZReport(zrep, t.Totals);
        zrep.PrevDocHash = LANLARELApi.GetHash(Store.GetCheckXML(zrep.OrderNum - 1, RRONumFiscal));
        zrep.OrderTaxNum = LANLARELApi.MakeOfflineNum(zrep);
        zrep.Offline = true;
        xml = zrep.WriteByteArray();
      }
      else
      {
        reportEngine.FillReport(zrep.ShiftId, zrep);
        zrep.PrevDocHash = LANLARELApi.GetHash(Store.GetCheckXML(zrep.OrderNum - 1, RRONumFiscal));
        zrep.OrderTaxNum = LANLARELApi.MakeOfflineNum(zrep);
        xml = zrep.WriteByteArray();
      }

      return xml;
    }

    /// <summary>
    /// Closes the offline session without uploading it. Local receipts and Z reports are marked as
    /// sent, an end-offline check may be sent, any shift opened in the session is closed, and the
    /// state is finalized. Every failure is rethrown, so it only ever returns true.
    /// </summary>
    public static bool ForceFinalizeOfflineProc(CmdCashRegisterStateResp stt = null, bool forceCloseNoOpenOffline = false)
    { 
      try
      {
        long localOflsId = (long) LANLARELApi.CurrentRegister.RROState.OfflineSessionId;

        try
        {
          if (stt == null)
            stt = GetRROSttByRetToOnline(LANLARELApi.CurrentRegister.RRO.NumFiscal, true);
        }
        catch (Exception ex)
        {
          // Only the "register not registered" error is tolerated. stt then stays null.
          if (!ex.GetBaseException().Message.Contains(ConstStrings.RRONotRegister(LANLARELApi.CurrentRegister.RRO.NumFiscal)))
            throw ex;
        }

        var nextOfflineCheckNum = stt?.OfflineNextLocalNum ?? null;
        Store.FoseCloseOfflSIDUpdateReceiptSentPrzAndDelXML(localOflsId, nextOfflineCheckNum);
        Store.FoseCloseOfflSIDUpdateZreportSentPrzAndDelXML(localOflsId, nextOfflineCheckNum);

        // A null OfflineNextLocalNum compares as false, so without state only
        // forceCloseNoOpenOffline leads here.
        if ((stt?.OfflineNextLocalNum > 1) || forceCloseNoOpenOffline)
        {
          try
          {
            // If stt is null and only forceCloseNoOpenOffline is set, this throws. That error is
            // caught and logged below.
            SendDocForEndOffline(DateTime.Now, stt.NextLocalNum);
          }
          catch (Exception e2)
          {
            Logger.LogException(e2);
          }
        }

        var engine = ServiceLocator.Get<IShiftEngine>();
        var shift = engine.GetOpenedShiftByOfflSID(localOflsId);
        if (shift != null)
        {
          shift.DateEnd = DateTime.Now;
          engine.UpdateRecord(shift);
          Logger.LogError("Було здійсненно примусове закриття зміни, відкритої в офлайн сесії");
        }

        FinalizeProc(null);
      }
      catch (Exception e)
      {
        Logger.LogException(e);
        throw e;
      }


      return true;
    }

    /// <summary>
    /// Takes the given state or fetches and saves the server state. The "register not registered"
    /// error leaves the current state in place. It then clears the sending flag, saves the state,
    /// and resets DocNumToCheck, BeginOfflineCheckUID and the offline counter to 1.
    /// </summary>
    private static void FinalizeProc(LANLARELTicket ticket, CmdCashRegisterStateResp stt = null)
    {
      CmdCashRegisterStateResp rroState = null;
      try
      {
        rroState = stt ?? LANLARELApi.GetRRODFSState(LANLARELApi.CurrentRegister.RRO.NumFiscal, true);
      }
      catch (Exception ex)
      {
        if (!ex.GetBaseException().Message.Contains(ConstStrings.RRONotRegister(LANLARELApi.CurrentRegister.RRO.NumFiscal)))
          throw ex;
      }

      if (rroState != null)
      {
        LANLARELApi.CurrentRegister.RROState = rroState;
      }

      Store.SetStartSend(LANLARELApi.CurrentRegister.RROState.OfflineSessionId, false);
      Store.SetRROState(LANLARELApi.CurrentRegister.RRO.NumFiscal, LANLARELApi.CurrentRegister.RROState);
      LANLARELApi.CurrentRegister.DocNumToCheck = 0;
      LANLARELApi.CurrentRegister.BeginOfflineCheckUID = null;
      LANLARELApi.SetNextOfflineCheckNum(1);
      LANLARELApi.CurrentRegister.BeginOfflineCheckUID = Guid.Empty;
    }
  }
}
