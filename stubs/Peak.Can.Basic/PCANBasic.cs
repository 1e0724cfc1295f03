/*
 * Stand-in for the PCAN-Basic API, the USB adapter and the CANopen nodes on its bus, so that
 * CANLib runs without the hardware. In real use the vendor's assembly and driver replace this
 * project. One adapter with one channel, PCAN_USBBUS1; nodes 1 to 127 answer SDO requests sent to
 * 0x600+n on 0x580+n and keep written values while the process runs. Only the members CANLib calls.
 */
using System.Collections.Generic;

namespace Peak.Can.Basic
{
    public enum TPCANStatus
    {
        PCAN_ERROR_OK,
        PCAN_ERROR_NOT_AVAILABLE,
        PCAN_ERROR_NOT_OPEN,
        PCAN_ERROR_QUEUE_EMPTY,
    }

    public enum TPCANParameter
    {
        PCAN_CHANNEL_CONDITION,
    }

    public enum TPCANBaudrate
    {
        PCAN_BAUD_250K,
    }

    public enum TPCANType
    {
        PCAN_TYPE_ISA,
    }

    public enum TPCANMode
    {
        PCAN_MODE_STANDARD,
    }

    public enum TPCANMessageType
    {
        PCAN_MESSAGE_STANDARD,
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
    }

    public static class PCANBasic
    {
        public const byte PCAN_USBBUS1 = 0x51;
        public const uint PCAN_CHANNEL_AVAILABLE = 1;

        private static bool open;
        private static uint filterFrom = uint.MinValue;
        private static uint filterTo = uint.MaxValue;
        private static readonly Queue<TPCANMsg> received = new Queue<TPCANMsg>();
        private static readonly Dictionary<(uint node, int index, byte subIndex), byte[]> nodeValues =
            new Dictionary<(uint, int, byte), byte[]>();

        private static bool IsOpen(byte channel)
        {
            return channel == PCAN_USBBUS1 && open;
        }

        /// <summary>
        /// The parameter and bufferLength are ignored, and every parameter is answered as the
        /// channel condition.
        /// </summary>
        public static TPCANStatus GetValue(byte channel, TPCANParameter parameter, out uint value, uint bufferLength)
        {
            // 0 means not available: another handle, or the channel is open already.
            value = (channel == PCAN_USBBUS1 && !open) ? PCAN_CHANNEL_AVAILABLE : 0;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Initialize(byte channel, TPCANBaudrate baudrate, TPCANType type, uint ioPort, ushort interrupt)
        {
            if (channel != PCAN_USBBUS1 || open)
                return TPCANStatus.PCAN_ERROR_NOT_AVAILABLE;
            open = true;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Uninitialize(byte channel)
        {
            if (!IsOpen(channel))
                return TPCANStatus.PCAN_ERROR_NOT_OPEN;
            open = false;
            received.Clear();
            filterFrom = uint.MinValue;
            filterTo = uint.MaxValue;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// This replaces the accepted ID range on each call, while PCAN-Basic widens its existing
        /// filter with each call.
        /// </summary>
        public static TPCANStatus FilterMessages(byte channel, uint fromID, uint toID, TPCANMode mode)
        {
            if (!IsOpen(channel))
                return TPCANStatus.PCAN_ERROR_NOT_OPEN;
            filterFrom = fromID;
            filterTo = toID;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Read(byte channel, out TPCANMsg message, out TPCANTimestamp timestamp)
        {
            message = new TPCANMsg();
            timestamp = new TPCANTimestamp();
            if (!IsOpen(channel))
                return TPCANStatus.PCAN_ERROR_NOT_OPEN;
            if (received.Count == 0)
                return TPCANStatus.PCAN_ERROR_QUEUE_EMPTY;
            message = received.Dequeue();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Nothing goes on a bus: the reply to a request on 0x601 to 0x67F is queued at once, LEN
        /// is ignored, and DATA is read up to byte 5 whatever its length.
        /// </summary>
        public static TPCANStatus Write(byte channel, ref TPCANMsg message)
        {
            if (!IsOpen(channel))
                return TPCANStatus.PCAN_ERROR_NOT_OPEN;

            uint node = message.ID - 0x600;
            if (node >= 1 && node <= 127)
                AnswerSDO(node, message.DATA);
            return TPCANStatus.PCAN_ERROR_OK;
        }

        // The node's answer: command, index low and high, sub-index, then the value bytes.
        private static void AnswerSDO(uint node, byte[] request)
        {
            int index = request[1] | (request[2] << 8);
            var key = (node, index, request[3]);
            byte[] reply = new byte[8];
            reply[1] = request[1];
            reply[2] = request[2];
            reply[3] = request[3];

            if (request[0] == 0x2B)
            {
                nodeValues[key] = new[] { request[4], request[5] };
                reply[0] = 0x60;
            }
            else if (request[0] == 0x40)
            {
                reply[0] = 0x4B;
                if (nodeValues.TryGetValue(key, out byte[] value))
                {
                    reply[4] = value[0];
                    reply[5] = value[1];
                }
            }
            else
                return;

            uint replyID = 0x580 + node;
            if (replyID >= filterFrom && replyID <= filterTo)
                received.Enqueue(new TPCANMsg { ID = replyID, MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD, LEN = 8, DATA = reply });
        }
    }
}
