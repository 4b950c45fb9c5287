/*
 * Contract with one parameterless, void SaveStorage method for implementers to provide.
 */
namespace VELVARIA.Helpers.Interfaces
{
    public interface ILocalStorable
    {
        void SaveStorage();
    }
}
