/*
 * Dictionary contract: read-only name, selection state and text, plus a write-only FilterString
 * setter.
 */
namespace VELVARIA.ViewModels
{
    public interface IVELVARIADictionary
    {
        string DialogName { get; }
        string FilterString { set; }
        bool RecordSelected { get;  }
        string NotSelectedText { get; }
    }


}
