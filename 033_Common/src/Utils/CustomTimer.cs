/*
 * Blocks the calling thread through Thread.Sleep, exposed as ICustomTimer.
 */
using System.Threading;

namespace Common.Utils
{
    public class CustomTimer : ICustomTimer
    {
        public void Sleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
