/*
 * Two menu entries with implicit values 0 and 1, in declaration order.
 */
namespace VELVARIA.ViewModels
{
    public enum MenuItem
    {
        CahsRegister,
        OperationHistory
    }
}
