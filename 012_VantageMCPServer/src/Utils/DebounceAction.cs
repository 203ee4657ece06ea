/*
 * Runs a worker only after calls to Run have paused for a given number of milliseconds.
 */
using rpcLogger = Evritra.VantageService.Utilities.LogUtil.Logger;


using System;

namespace VantageMCPServer.Utils
{
    public class DebounceAction
    {
        System.Threading.Timer debouncTimer;
        Action worker;
        int time;

        public DebounceAction(Action work, int time)
        {
            this.time = time;
            this.worker = work;
        }

        public void Run()
        {
            lock (this)
            {
                // Each Run cancels the pending one-shot timer and arms a new one; five calls 100
                // ms apart with time 500 produce one worker call, 500 ms after the last.
                debouncTimer?.Dispose();
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(_ => {

                    try
                    {
                        worker?.Invoke();
                    }
                    catch (Exception ex)
                    {
                       Logger.Error(ex.Message);
                    }
                    
                    lock (this)
                    {
                        // Clears the field only if no newer Run has replaced it.
                        if (debouncTimer == timer)
                        {
                            debouncTimer = null;
                        }
                        timer.Dispose();
                    }

                }, null, this.time, -1);
                debouncTimer = timer;
            }
        }

    }


}
