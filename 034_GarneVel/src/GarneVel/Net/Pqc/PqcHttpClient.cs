/*
 * Builds HttpClient instances whose transport is a PqcHttpHandler. A caller can supply an
 * impersonation scope, which becomes the handler's Impersonation, a callback that configures the
 * handler, or a ready handler. Every overload ends in Create(handler, disposeHandler), which wraps
 * the handler in PqcOwnedHttpClient. The base HttpClient is told never to dispose the handler, so
 * the subclass alone decides from disposeHandler. If configuring or constructing throws, a handler
 * the factory owns is disposed before the exception propagates.
 */
using System;
using System.Net.Http;

namespace GarneVel.Net.Pqc
{
    public static class PqcHttpClient
    {
        public static HttpClient Create()
        {
            return Create(CreateHandler(), true);
        }

        public static HttpClient Create(EnterImpersonationScope enterImpersonationScope)
        {
            return Create(CreateHandler(enterImpersonationScope), true);
        }

        public static HttpClient Create(Action<PqcHttpHandler> configureHandler)
        {
            return Create((EnterImpersonationScope)null, configureHandler);
        }

        public static HttpClient Create(EnterImpersonationScope enterImpersonationScope, Action<PqcHttpHandler> configureHandler)
        {
            PqcHttpHandler handler = CreateHandler(enterImpersonationScope);
            try
            {
                // A throwing callback reaches the catch below, so the half-configured handler is
                // disposed and never leaks.
                configureHandler?.Invoke(handler);
                return Create(handler, true);
            }
            catch
            {
                handler.Dispose();
                throw;
            }
        }

        public static HttpClient Create(PqcHttpHandler handler, bool disposeHandler = true)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            try
            {
                return new PqcOwnedHttpClient(handler, disposeHandler);
            }
            catch
            {
                // The handler is disposed only when ownership was handed over; a caller passing
                // false keeps responsibility for it.
                if (disposeHandler) handler.Dispose();
                throw;
            }
        }

        public static PqcHttpHandler CreateHandler()
        {
            return CreateHandler((EnterImpersonationScope)null);
        }

        public static PqcHttpHandler CreateHandler(EnterImpersonationScope enterImpersonationScope)
        {
            return new PqcHttpHandler
            {
                Impersonation = enterImpersonationScope
            };
        }
    }

    internal sealed class PqcOwnedHttpClient : HttpClient
    {
        private readonly PqcHttpHandler _handler;
        private readonly bool _disposeHandler;
        private bool _disposed;

        internal PqcOwnedHttpClient(PqcHttpHandler handler, bool disposeHandler)
            : base(handler ?? throw new ArgumentNullException(nameof(handler)), false)
        {
            _handler = handler;
            _disposeHandler = disposeHandler;
        }

        protected override void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the handler is disposed at most once.
            if (_disposed)
            {
                return;
            }

            try
            {
                base.Dispose(disposing);
            }
            finally
            {
                // Runs in finally so an owned handler is still released if base.Dispose throws;
                // finalizer-path calls (disposing false) leave the managed handler alone.
                if (disposing && _disposeHandler)
                {
                    _handler.Dispose();
                }

                _disposed = true;
            }
        }
    }
}
