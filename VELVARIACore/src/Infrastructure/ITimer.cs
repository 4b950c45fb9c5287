namespace VELVARIA.Core.Infrastructure
{
    public interface ITimer
    {
        void Start(); // активируем таймер
        void Stop(); // выключаем таймер
    }
}
