/*
 * Performs weighted random selection over a fixed number of slots. Dice holds a slot array that
 * AddChoice fills in order, and DiceBox.Roll picks one slot uniformly through
 * SecuredRandomGenerator. ShouldIUpdate uses the same mechanism to decide whether a lowered
 * percentage should move this caller. Each draw creates and disposes its own generator, which
 * produces uniform integers from RNGCryptoServiceProvider by rejection sampling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Roll
{
    public class Dice
    {
        private readonly Dictionary<string, int> _versionMap = new Dictionary<string, int>();

        public Dice(int totalAmount)
        {
            TotalAmount = totalAmount;
            ChoiceArray = new string[totalAmount];
        }

        public string[] ChoiceArray { get; }

        public int TotalAmount { get; }

        /// <summary>
        /// Fills the first empty slots, so choices occupy consecutive ranges in call order. Once
        /// the array is full, the rest is dropped and only the slots actually taken are counted.
        /// Example with Dice(100): A with 30 gets slots 0–29, then B with 80 gets only 70 slots.
        /// </summary>
        public void AddChoice(string choice, int amount)
        {
            var i = 0;
            var added = 0;
            while (added < amount && i < TotalAmount)
            {
                if (ChoiceArray[i] == null)
                {
                    ChoiceArray[i] = choice;
                    added++;
                }

                i++;
            }

            if (!_versionMap.ContainsKey(choice))
                _versionMap[choice] = 0;
            _versionMap[choice] += added;
        }

        public override string ToString()
        {
            var stb = new StringBuilder();
            // Prints slot counts followed by a percent sign; these match percentages only when
            // TotalAmount is 100.
            foreach (var kv in _versionMap) stb.Append($"{kv.Key}:{kv.Value}%;");

            return stb.ToString();
        }
    }

    public static class DiceBox
    {
        private const string Na = "N/A";

        public static string Roll(Dice cfg)
        {
            if (cfg.TotalAmount <= 0)
            {
                Logger.Warn("Invalid roll config");
                return Na;
            }

            using (var rg = new SecuredRandomGenerator())
            {
                // A non-positive TotalAmount returns N/A without rolling. A slot that no choice
                // filled is still null, so a roll landing there returns null rather than N/A.
                var target = rg.Next(cfg.TotalAmount);
                var version = cfg.ChoiceArray[target];
                Logger.Info($"Roll Result for {cfg} is {version}");
                return version;
            }
        }

        /// <summary>
        /// Returns true with probability (old − new) / old. For old 50 and new 20, 20 of the 50
        /// slots hold N/A, and a hit on any of the other 30 means update. An equal or higher new
        /// percentage never triggers an update.
        /// </summary>
        public static bool ShouldIUpdate(int oldPercentage, int newPercentage)
        {
            if (newPercentage >= oldPercentage)
            {
                return false;
            }

            var d = new Dice(oldPercentage);
            d.AddChoice(Na, newPercentage);

            using (var rg = new SecuredRandomGenerator())
            {
                var t = rg.Next(d.TotalAmount);
                return !string.Equals(d.ChoiceArray[t], Na);
            }
        }
    }

    /// <summary>
    /// SecuredRandomGenerator based on RNGCryptoServiceProvider
    /// It is not thread safe
    /// </summary>
    public class SecuredRandomGenerator : IDisposable
    {
        private readonly RNGCryptoServiceProvider _csp = new RNGCryptoServiceProvider();
        private bool _disposed;

        /// <summary>
        /// Returns a nonnegative random integer that is less than the specified maximum.
        /// </summary>
        public int Next(int maxValue)
        {
            // A zero bound returns 0 without drawing any bytes.
            if (maxValue == 0)
            {
                return 0;
            }

            if (maxValue < 0)
            {
                throw new ArgumentOutOfRangeException($"{nameof(maxValue)} must >= 0");
            }

            // Divide by 0 is not allowed
            var range = (long)uint.MaxValue / maxValue * maxValue;
            // range is the largest multiple of maxValue that fits in uint. For maxValue 100 it is
            // 4294967295 / 100 * 100 = 4294967200, so the 96 largest values are redrawn and each
            // remainder 0–99 has equal weight.
            uint value;
            do
            {
                // Reroll if value is too large
                value = GetRandomUInt();
            } while (value >= range);

            return (int)(value % maxValue);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed guard means repeated Dispose calls release the provider only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (disposing) _csp?.Dispose();
        }

        private uint GetRandomUInt()
        {
            return BitConverter.ToUInt32(GenerateRandomBytes(4), 0);
        }

        private byte[] GenerateRandomBytes(int bytesNumber)
        {
            var buffer = new byte[bytesNumber];
            _csp.GetBytes(buffer);
            return buffer;
        }
    }
}
