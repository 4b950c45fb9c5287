/*
 * Delegate that receives a Z report and returns a nullable bool.
 */
using System;
using VELVARIA.Core.Models;

namespace VELVARIA.LANLAREL
{
   public delegate Boolean? ShowZReportCallbackFunc(Report zRereport);
}
