/*
 * Decodes the function-key word from BaseUtilityAgent.GetFunctionState into six booleans held on
 * the instance. GetFnState reads the three current settings and GetFnCapability the three
 * capability flags, each through its own call to the same API. The two groups can therefore come
 * from different moments. A failed call leaves the properties at their previous values, which
 * start as false.
 */
using System;

namespace ThinkKBDAddin.Entry.Agents
{
    class FnStateAgent
    {
        /// <summary>
        /// State bits in the low part of the word; each is tested on its own with a bitwise AND.
        /// </summary>
        const uint FNSTATE_PRIMARY_F1F12KEYS = 0x00000100;
        const uint FNSTATE_STICKY_ENABLED    = 0x00000010;
        const uint FNSTATE_FNLK_ON           = 0x00000001;

        /// <summary>
        /// Capability bits sit higher in the same word, so a single value carries both kinds of
        /// flag.
        /// </summary>
        const uint FNSTATECAPABILITY_FNLK = 0x00010000;
        const uint FNSTATECAPABILITY_STICKY = 0x00100000;
        const uint FNSTATECAPABILITY_PRIMARY = 0x01000000;

        private bool _primaryFunction;
        private bool _fnStickKey;
        private bool _fnLock;

        private bool _primaryFunctionCapabilty;
        private bool _fnStickKeyCapability;
        private bool _fnLockCapability;


        public FnStateAgent()
        {
            _primaryFunction = false;
            _fnStickKey = false;
            _fnLock = false;

            _primaryFunctionCapabilty = false;
            _fnStickKeyCapability = false;
            _fnLockCapability = false;
        }

        public bool GetFnState()
        {
            bool result = false;
            uint state = UInt32.MaxValue;
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.GetFunctionState(ref state))
            {
                // For example, state 0x00010101 makes FnPrimaryFunction and FnLock true and
                // FnStickKey false. Its capability bit 0x00010000 is ignored here.
                FnPrimaryFunction = (FNSTATE_PRIMARY_F1F12KEYS & state) != 0;
                FnStickKey = (FNSTATE_STICKY_ENABLED & state) != 0;
                FnLock = (FNSTATE_FNLK_ON & state) != 0;
                result = true;
            }

            return result;
        }

        public bool GetFnCapability()
        {
            bool result = false;
            uint state = UInt32.MaxValue;
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            if (baseUtilityAgent.GetFunctionState(ref state))
            {
                // For example, state 0x01010000 makes FnPrimaryFunctionCapability and
                // FnLockCapability true and FnStickKeyCapability false.
                FnPrimaryFunctionCapability = (FNSTATECAPABILITY_PRIMARY & state) != 0;
                FnStickKeyCapability = (FNSTATECAPABILITY_STICKY & state) != 0;
                FnLockCapability = (FNSTATECAPABILITY_FNLK & state) != 0;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Delegates to BaseUtilityAgent.RestartMachine and is true only when that call reports
        /// SUCCESS.
        /// </summary>
        public bool RestartMachine()
        {
            BaseUtilityAgent baseUtilityAgent = new BaseUtilityAgent();
            return baseUtilityAgent.RestartMachine();
        }


        /// <summary>
        /// The setters are public and do no checking, so a caller can set these values without
        /// reading the hardware.
        /// </summary>
        public bool FnPrimaryFunctionCapability
        {
            get
            {
                return _primaryFunctionCapabilty;
            }
            set
            {
                _primaryFunctionCapabilty = value;
            }
        }
        public bool FnStickKeyCapability
        {
            get
            {
                return _fnStickKeyCapability;
            }
            set
            {
                _fnStickKeyCapability = value;
            }
        }
        public bool FnLock
        {
            get
            {
                return _fnLock;
            }
            set
            {
                _fnLock = value;
            }
        }

        public bool FnPrimaryFunction
        {
            get
            {
                return _primaryFunction;
            }
            set
            {
                _primaryFunction = value;
            }
        }
        public bool FnStickKey
        {
            get
            {
                return _fnStickKey;
            }
            set
            {
                _fnStickKey = value;
            }
        }
        public bool FnLockCapability
        {
            get
            {
                return _fnLockCapability;
            }
            set
            {
                _fnLockCapability = value;
            }
        }
    }
}
