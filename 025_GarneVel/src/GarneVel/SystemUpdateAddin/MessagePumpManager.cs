/*
 * Detects system suspend and resume by running a hidden native window and a Windows Forms message
 * loop on a background thread. StartMessagePump starts that thread and blocks until the window
 * exists. The window's WndProc turns WM_POWERBROADCAST messages into calls to the registered
 * suspend and resume delegates. Suspend handlers can be added or removed only after the pump has
 * started, while resume handlers are attached only at start. A lazily created shared instance is
 * offered through Instance, though the public constructor also allows separate ones.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace GarneVel.SystemUpdateAddin
{
    public class MessagePumpManager
    {
        private OnSystemSuspendDelegate _systemSuspendDelegate = null;
        private OnSystemResumeDelegate _systemResumeDelegate = null;
        private MessageHandlerWnd _messageHandlerWindow = null;
        private bool _messagePumpIsStarted = false;
        private readonly ManualResetEvent _windowCreated = new ManualResetEvent(false);
        /// <summary>
        /// Marked volatile so the double-checked lock in Instance does not publish a partly
        /// constructed object to other threads.
        /// </summary>
        private static volatile MessagePumpManager instance = null;
        private static readonly object lockHelper = new object();

        public MessagePumpManager()
        {
        }

        ~MessagePumpManager()
        {
            StopMessagePump();
        }

        public static MessagePumpManager Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (lockHelper)
                    {
                        if (instance == null)
                        {
                            instance = new MessagePumpManager();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Start manual message pump.
        /// </summary>
        /// <param name="suspendEventHandler">Suspend event handler. Can be null. Also can be set using AddSuspendHandler method.</param>
        /// <param name="resumeEventHandler">Resume event handler. Can be null.</param>
        public void StartMessagePump(OnSystemSuspendDelegate suspendEventHandler, OnSystemResumeDelegate resumeEventHandler)
        {
            // Only the first call has an effect; later calls ignore their handlers.
            if (_messagePumpIsStarted == false)
            {
                _systemSuspendDelegate = suspendEventHandler;
                _systemResumeDelegate = resumeEventHandler;
                Thread handlerThread = new Thread(new ThreadStart(RunMessagePump));
                handlerThread.Name = "ManualMessagePump";
                handlerThread.IsBackground = true;
                handlerThread.Start();
                // Waits until RunMessagePump has created the window. That method signals even when
                // creation throws, so this wait returns in both cases.
                _windowCreated.WaitOne();
                _messagePumpIsStarted = true;
            }
        }

        /// <summary>
        /// Stop manual message pump.
        /// </summary>
        public void StopMessagePump()
        {
            // Any exception from Application.ExitThread is swallowed; the finalizer also calls
            // this method.
            try
            {
                Application.ExitThread();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Add suspend event handler.
        /// </summary>
        public void AddSuspendHandler(OnSystemSuspendDelegate suspendEventHandler)
        {
            // A handler passed before the pump starts is silently dropped, not queued.
            if (_messagePumpIsStarted == true)
            {
                _messageHandlerWindow.OnSystemSuspend += suspendEventHandler;
            }
        }

        /// <summary>
        /// Remove suspend event handler.
        /// </summary>
        public void RemoveSuspendHandler(OnSystemSuspendDelegate suspendEventHandler)
        {
            if (_messagePumpIsStarted == true)
            {
                _messageHandlerWindow.OnSystemSuspend -= suspendEventHandler;
            }
        }

        /// <summary>
        /// Pumps the messages manual.
        /// </summary>
        private void RunMessagePump()
        {
            try
            {
                // The window is created on this thread so that the Application.Run loop below
                // dispatches its messages.
                _messageHandlerWindow = new MessageHandlerWnd();

                _messageHandlerWindow.OnSystemSuspend += this._systemSuspendDelegate;
                _messageHandlerWindow.OnSystemResume += this._systemResumeDelegate;
                _windowCreated.Set();

                // Runs until Application.ExitThread on this thread or Application.Exit ends the
                // loop.
                Application.Run();
            }
            catch (Exception)
            {
                _windowCreated.Set();
            }
        }

        /// <summary>
        /// MessageHandlerWnd class captures the window suspend/resume power messages.
        /// </summary>
        internal class MessageHandlerWnd : NativeWindow
        {
            public event OnSystemSuspendDelegate OnSystemSuspend;
            public event OnSystemResumeDelegate OnSystemResume;


            /// <summary>
            /// These are the Win32 power-broadcast message and its suspend and resume-from-suspend
            /// event codes, compared against msg.Msg and msg.WParam.
            /// </summary>
            private const Int32 WM_POWERBROADCAST = 536;
            private const Int32 PBT_APMSUSPEND = 4;
            private const Int32 PBT_APMRESUMESUSPEND = 7;

            public MessageHandlerWnd()
            {
                // Default CreateParams carry no visible style, so the window stays hidden and
                // exists only to receive broadcast messages.
                this.CreateHandle(new CreateParams());
            }

            ~MessageHandlerWnd()
            {
                try
                {
                    this.DestroyHandle();
                }
                catch (Exception)
                {
                }
            }

            protected override void WndProc(ref System.Windows.Forms.Message msg)
            {
                switch (msg.Msg)
                {
                    case WM_POWERBROADCAST:
                        {
                            // Handlers run on the pump thread; other power event codes are
                            // ignored.
                            switch ((int)(msg.WParam))
                            {
                                case PBT_APMSUSPEND:
                                    {
                                        this.OnSystemSuspend?.Invoke();
                                    }
                                    break;
                                case PBT_APMRESUMESUSPEND:
                                    {
                                        this.OnSystemResume?.Invoke();
                                    }
                                    break;
                            }
                        }
                        break;
                }

                // Every message, including handled power events, still goes on to base processing.
                base.WndProc(ref msg);
            }
        }
    }
}
