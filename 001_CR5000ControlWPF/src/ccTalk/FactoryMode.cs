using System;
using System.Collections.Generic;
using System.Linq;

using HID;

namespace ccTalk
{
    /// <summary>
    /// Reads the memory of the recycler's peripherals and its SDD in factory mode (header 164)
    /// </summary>
    public class FactoryMode
    {
        private HIDDevice _hid = null;
        /// <summary>
        /// ccTalk destination address: the controller relays the factory mode commands
        /// </summary>
        private int _dest = (int)peripheralAddress.CONTROLLER;
        /// <summary>
        /// ccTalk source address
        /// </summary>
        private int _src = 1;

        public FactoryMode(HIDDevice device)
        {
            _hid = device;
        }

        /// <summary>
        /// Reads the whole memory of a peripheral, block by block, until the device has no more
        /// </summary>
        /// <param name="enterFactoryMode">True to put the recycler into factory mode first (and out of it after)</param>
        /// <param name="peripheralType">The peripheral to read</param>
        /// <returns>The memory, empty when the transfer is refused</returns>
        public byte[] ReadMemory(bool enterFactoryMode, peripheralTypes peripheralType)
        {
            // The count of bytes read so far also gives the index of the next block, so every
            // block but the last must be a full 48 bytes.
            List<byte> memory = new List<byte>();
            if (enterFactoryMode)
                command(ccTalkSubFactoryMode.ENTER_FACTORY_MODE);

            byte[] size = command(ccTalkSubFactoryMode.MEMORY_TRANSFER, (byte)peripheralType);
            // Any reply other than a four-byte size, such as a NAK that comes back empty, skips
            // the read and returns an empty array.
            if (size.Length == 4)
            {
                // The size is rounded up to whole blocks, e.g. 100 bytes gives (100 + 47) / 48 = 3
                // blocks.
                int totalNumberOfBlocks = (BitConverter.ToInt32(size, 0) + __BLOCK_SIZE - 1) / __BLOCK_SIZE;
                byte[] block;
                // A short or empty block ends the loop, so a size that is an exact multiple of 48
                // takes one further read to end.
                do
                {
                    // The block index goes out as two bytes in the machine's byte order.
                    block = command(ccTalkSubFactoryMode.READ_FLASH, BitConverter.GetBytes((ushort)(memory.Count / __BLOCK_SIZE)));
                    memory.AddRange(block);
                    // Rounding up lets a short last block count as one, so the progress reaches
                    // the total.
                    if (block.Length > 0)
                        OnProgramProgressEvent(new ProgramProgressEventArgs((memory.Count + __BLOCK_SIZE - 1) / __BLOCK_SIZE, totalNumberOfBlocks, peripheralType));
                } while (block.Length == __BLOCK_SIZE);
            }

            // Factory mode is left even when the transfer was refused.
            if (enterFactoryMode)
                command(ccTalkSubFactoryMode.FACTORY_MODE_RESET);
            return memory.ToArray();
        }

        /// <summary>
        /// Reads the SDD as clsCCTalk.readSDDFile does, reporting each block
        /// </summary>
        /// <param name="enterFactoryMode">True to put the recycler into factory mode first (and out of it after)</param>
        /// <returns>The SDD image</returns>
        public byte[] ReadSDD(bool enterFactoryMode)
        {
            if (enterFactoryMode)
                command(ccTalkSubFactoryMode.ENTER_FACTORY_MODE);

            clsCCTalk cct = new clsCCTalk(_hid, _dest);
            // Block 0 is read here to size the file and read again in the loop.
            byte[] block = cct.readSDDBlock(0);
            // A fourth byte above 1 selects 22 blocks; otherwise, or when the reply has three
            // bytes or fewer, 16.
            int numberOfBlocks = (block.Length > 3 && block[3] > 0x01) ? 22 : 16;
            List<byte> sddFile = new List<byte>();
            for (int loop = 0; loop < numberOfBlocks; loop++)
            {
                sddFile.AddRange(cct.readSDDBlock(loop));
                OnProgramProgressEvent(new ProgramProgressEventArgs(loop + 1, numberOfBlocks, peripheralTypes.All));
            }

            if (enterFactoryMode)
                command(ccTalkSubFactoryMode.FACTORY_MODE_RESET);
            return sddFile.ToArray();
        }

        /// <summary>
        /// Bytes in one memory block read
        /// </summary>
        private const int __BLOCK_SIZE = 48;

        /// <summary>
        /// Sends a factory mode command and returns the data of the reply (empty on a NAK or no reply)
        /// </summary>
        private byte[] command(ccTalkSubFactoryMode subHeader, params byte[] data)
        {
            // Five header bytes, the data and a checksum, so two data bytes make an 8-byte packet.
            byte[] packet = new byte[6 + data.Length];
            packet[0] = (byte)_dest; //dest
            packet[1] = (byte)(1 + data.Length); //length
            packet[2] = (byte)_src; //source
            packet[3] = 164; //hdr - factory mode
            packet[4] = (byte)subHeader; //sub hdr
            data.CopyTo(packet, 5);
            // The checksum is built while its own byte is still zero.
            packet[packet.Length - 1] = clsCCTalk.buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);

            byte[] reply = _hid.ccTalkResponse.rawData;
            // Byte 4 is the reply header; anything but 0, or a reply under five bytes, yields no
            // data.
            if (reply.Length < 5 || reply[4] != 0)
                return new byte[0];
            return reply.Skip(5).Take(reply[2]).ToArray();
        }

        public delegate void ProgramProgressHandler(object sender, ProgramProgressEventArgs e);
        public event ProgramProgressHandler ProgramProgressEvent;

        protected void OnProgramProgressEvent(ProgramProgressEventArgs e)
        {
            if (ProgramProgressEvent != null)
                ProgramProgressEvent(this, e);
        }
    }
}
