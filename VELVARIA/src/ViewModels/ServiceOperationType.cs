/*
 * Service operation direction with implicit values: Input is 0, Output is 1.
 */
namespace VELVARIA.ViewModels
{
    public enum ServiceOperationType
    {
        Input,
        Output
    }
}
