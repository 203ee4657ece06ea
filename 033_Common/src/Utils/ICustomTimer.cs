namespace Common.Utils
{
    public interface ICustomTimer
    {
        void Sleep(int milliseconds);
    }
}
