using System.Windows;
using System.Windows.Interop;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Helpers;
using VELVARIA.ViewModels;
using VELVARIA.Crypt;
using VELVARIA.Core.Models;
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Facades;
using System.Runtime;
using Microsoft.Xaml.Behaviors;
using System.Printing;
using Newtonsoft.Json;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using VELVARIA.Core.Services;

namespace VELVARIA
{
    /// <summary>
    /// Chooses whether a logo is placed in the header or the footer.
    /// </summary>
    public enum GoLogoType
    {
        Header,
        Footer
    }

    /// <summary>
    /// Список ошибок: 0 - все нормально   1 - не хватает ключа на ПК для всех РРО   2 - не хватает пароля на ПК для всех РРО
    /// </summary>
    public enum ErrorStt
    {
        None,
        NoAcc,
        NoPwd
    }

    /// <summary>
    /// Reports the key and password state for one cash register. FiscalNumRro says which register
    /// it is, and errMsg carries the text to show.
    /// </summary>
    public struct RroError
    {
        public ErrorStt State;
        public long FiscalNumRro;
        public string errMsg;
    }
}
