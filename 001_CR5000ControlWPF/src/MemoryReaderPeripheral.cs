/*
 * Holds the state of one ccTalk peripheral as a plain mutable record: its peripheral type, whether
 * it is fitted, whether it has been requested, and two byte buffers exposed as Memory and SDD.
 * Each constructor sets a different subset of these fields, and every property reads or writes its
 * backing field directly with no validation.
 */
using ccTalk;

namespace CR5000ControlWPF
{
    internal class MemoryReaderPeripheral
    {
        /// <summary>
        /// Defaults to peripheralTypes.All when the parameterless constructor is used.
        /// </summary>
        private peripheralTypes type = peripheralTypes.All;
        private bool fitted = false;
        private byte[] memory = null;
        private byte[] sdd = null;
        private bool requested = false;

        public MemoryReaderPeripheral()
        { }
        public MemoryReaderPeripheral(peripheralTypes PeripheralType)
        {
            type = PeripheralType;
        }

        public MemoryReaderPeripheral(peripheralTypes PeripheralType, bool Requested, bool IsFitted)
        {
            type = PeripheralType;
            requested = Requested;
            fitted = IsFitted;
        }

        /// <summary>
        /// Marks the peripheral fitted because a memory image was supplied; SDD stays null.
        /// </summary>
        public MemoryReaderPeripheral(peripheralTypes PeripheralType, byte[] Memory)
        {
            type = PeripheralType;
            IsFitted = true;
            memory = Memory;
        }

        /// <summary>
        /// The fitted flag ends up equal to the IsFitted argument, since the later assignment to
        /// the field replaces the true set through the property.
        /// </summary>
        public MemoryReaderPeripheral(peripheralTypes PeripheralType, byte[] Memory, bool Requested, bool IsFitted)
        {
            type = PeripheralType;
            this.IsFitted = true;
            memory = Memory;
            requested = Requested;
            fitted = IsFitted;
        }

        public peripheralTypes PeripheralType
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        public bool IsFitted
        {
            get
            {
                return fitted;
            }
            set
            {
                fitted = value;
            }
        }

        public byte[] Memory
        {
            get
            {
                return memory;
            }
            set
            {
                memory = value;
            }
        }

        public byte[] SDD
        {
            get
            {
                return sdd;
            }
            set
            {
                sdd = value;
            }
        }

        public bool Requested
        {
            get
            {
                return requested;
            }
            set
            {
                requested = value;
            }
        }
    }
}
