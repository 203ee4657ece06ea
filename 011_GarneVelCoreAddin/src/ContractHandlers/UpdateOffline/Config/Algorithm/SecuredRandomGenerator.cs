using System;
using System.Security.Cryptography;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm
{
    /// <summary>
    /// Class SecuredRandomGenerator.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class SecuredRandomGenerator : IDisposable
    {
        /// <summary>
        /// The cp
        /// </summary>
        private readonly RNGCryptoServiceProvider _csp = new RNGCryptoServiceProvider();

        /// <summary>
        /// The disposed
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Finalizes an instance of the <see cref="SecuredRandomGenerator"/> class.
        /// </summary>
        ~SecuredRandomGenerator() => Dispose(false);

        /// <summary>
        /// Returns a random value.
        /// </summary>
        /// <param name="maxValue">The random max value.</param>
        /// <returns>System.Int32.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">maxValue must >= 0</exception>
        public int Next(int maxValue)
        {
            // Zero is allowed and yields 0; negative limits throw.
            if (maxValue == 0) return 0;
            if (maxValue < 0) throw new ArgumentOutOfRangeException("maxValue must >= 0");
            // Largest multiple of maxValue that fits in a uint; draws at or above it are rejected
            // so the modulo below has no bias. Example: for maxValue 3, limit is 4294967295.
            var limit = (long) uint.MaxValue / maxValue * maxValue;
            uint ux;
            do
            {
                ux = GetRandomUInt();
            } while (ux >= limit);

            return (int) (ux % maxValue);
        }

        /// <summary>
        /// Performs the application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        ///   <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            _disposed = true;
            // The provider is disposed only from Dispose(), not from the finalizer, since managed
            // objects may already be finalized then.
            if (disposing) _csp?.Dispose();
        }

        /// <summary>
        /// Gets the random u int.
        /// </summary>
        /// <returns>System.UInt32.</returns>
        private uint GetRandomUInt()
        {
            var randomBytes = GenerateRandomBytes(sizeof(uint));
            return BitConverter.ToUInt32(randomBytes, 0);
        }

        /// <summary>
        /// Generates the random bytes.
        /// </summary>
        /// <param name="bytesNumber">The bytes number.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GenerateRandomBytes(int bytesNumber)
        {
            var buffer = new byte[bytesNumber];
            _csp.GetBytes(buffer);
            return buffer;
        }
    }
}
