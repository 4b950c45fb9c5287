/*
 * Work period states, implicitly numbered 0 to 2 starting with OpenWorkingPeriod.
 */
namespace VELVARIA.ViewModels
{
    public enum WorkPeriodStatus
    {
        OpenWorkingPeriod,
        EnterOpenedPeriod,
        PeriodIsOpened
    }
}
