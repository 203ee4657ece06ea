namespace Common.Utils
{
    public interface IAutoResetEvent
    {
        bool WaitOne(int millisecondsTimeout);

        bool Set();
    }
}
