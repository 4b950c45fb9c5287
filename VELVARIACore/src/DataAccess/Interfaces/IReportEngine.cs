/*
 * Declares storage for Z and X reports: reads by shift and type, by fiscal or local number, by ID
 * or by date range, history and Z-report lists, and writes. FillReport, CalculateTaxes and
 * GetServiceSum all work from a shift ID. The first two write into a given report, and the last
 * returns service input and output through nullable out values.
 */
using System;
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IReportEngine
    {
        void GetServiceSum(Guid shiftID, out decimal? serviceInput, out decimal? serviceOutput);
        void FillReport(Guid shiftId, Report report);
        void InsertRecord(Report report);
        void UpdateRecord(Report report);
        void DeleteRecord(Report report);

        Report GetReportByShiftID(Guid shiftID, ReportType type);
        Report GetLastZReportByRRO(long rroID);
        Report GetReportByFiscalNumber(string fiscalNumber, long rroID);
        Report GetReportID(Guid ID);
        List<Report> GetReports(DateTime startDate, DateTime endDate, long rroId);
        void CalculateTaxes(Guid shiftId, Report report);
        Report GetReportByLocalNumber(long localNumber, long rroID, bool onlyFiscalised);
        List<Report> GetReportsHistory(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, User user, Rro rroModel, string findCheckNumber);

        List<Report> GetZReports(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, Rro rroModel);
        Report GetZReportByShift(Guid shiftID);
        List<Report> GetZReportsByDate(long RroID, DateTime startDate, DateTime endDate);
    }
}
