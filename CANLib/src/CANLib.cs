/*
 * Wraps one PCAN-Basic channel: Initialize opens it at 250 kbit/s only if the driver reports it
 * available, and then raw frames can be written and read. The two parameter calls build an 8-byte
 * request, send it to id+1536, wait 50 ms, drain the receive queue and use only the last frame.
 * Bytes passing through the send and read paths are reported through CANCommEvent with a direction
 * flag. Handle is shared by every call, so it must be chosen before Initialize, and Dispose
 * releases it.
 */
using System;
using Peak.Can.Basic;
using System.Threading;

namespace CANLib
{
    public class CANLib : IDisposable
    {
        /// <summary>
        /// Channel handle passed to every PCANBasic call; set to the first USB channel by the
        /// constructor and replaced by Initialize(byte).
        /// </summary>
        private byte Handle { get; set; }

        public CANLib()
        {        
            Handle = (byte)PCANBasic.PCAN_USBBUS1;
        }

        public bool Initialize()
        {
            uint val;

            TPCANStatus status;
            
            // The bus is opened only when this query succeeds and reports the channel available;
            // otherwise false is returned and nothing is initialized.
            status = PCANBasic.GetValue(Handle, TPCANParameter.PCAN_CHANNEL_CONDITION, out val, sizeof(UInt32));
            
            if ((status == TPCANStatus.PCAN_ERROR_OK) && (val == PCANBasic.PCAN_CHANNEL_AVAILABLE))
            {
                // initialize connection the bus
                status = PCANBasic.Initialize(Handle, TPCANBaudrate.PCAN_BAUD_250K, TPCANType.PCAN_TYPE_ISA, 256, 3); 
                return (status == TPCANStatus.PCAN_ERROR_OK);
            }
            else
                return false;
        }

        /// <summary>
        /// Switches to the given handle before opening it, so all later calls use that channel; the
        /// success flag from Initialize() is not passed on.
        /// </summary>
        public void Initialize(byte handle)
        {
            Handle = handle;
            Initialize();
        }

        public event EventHandler CANCommEvent;
        
        // Invoke methods for events
        protected void OnCANCommActivity(EventArgs e)
        {
            // Handlers receive CANCommEventArgs as the EventArgs and must cast it to read the byte
            // and direction; with no subscriber nothing is raised.
            if (CANCommEvent != null)
                CANCommEvent(this, e);
        }

        /// <summary>
        /// Reads at most one frame; data stays null when the queue is empty or the read fails. The
        /// whole DATA array is copied and reported, not just the first LEN bytes.
        /// </summary>
        public bool ReadMessage(out byte[] data)
        {
            data = null;

            TPCANMsg Message;
            TPCANTimestamp CANTimeStamp;
            TPCANStatus status;
            
            status = PCANBasic.Read(Handle, out Message, out CANTimeStamp);
            if (status == TPCANStatus.PCAN_ERROR_OK)
            {
                data = new byte[Message.DATA.Length];
                for (int i = 0; i < Message.DATA.Length; i++)
                {
                    CANCommEventArgs args = new CANCommEventArgs();

                    args.commByte = Message.DATA[i];
                    args.txByte = false;
                    OnCANCommActivity(args);

                    data[i] = Message.DATA[i]; 
                }
            }
            
            return (status == TPCANStatus.PCAN_ERROR_OK);
        }

        // reads all pending messages from the CAN bus and returns the last one

        private bool ReadMessageQueue(out TPCANMsg message)
        {
            TPCANMsg msg;
            TPCANStatus status;
            TPCANTimestamp tsmp;
            TPCANMsg? lastmsg = null;

            // Reads until the status is no longer OK (queue empty or error), keeping only the
            // newest frame; earlier frames are dropped without being reported.
            do
            {
                status = PCANBasic.Read(Handle, out msg, out tsmp);
                if (status == TPCANStatus.PCAN_ERROR_OK)
                {
                   
                    lastmsg = msg;
                }
            } while (status == TPCANStatus.PCAN_ERROR_OK);

            // No frame was read at all, so an empty message and false are returned.
            if (!lastmsg.HasValue)
            {
                message = new TPCANMsg();
                return false;
            }

            msg = lastmsg.Value;

            foreach (byte element in msg.DATA)
            {
                CANCommEventArgs args = new CANCommEventArgs();

                args.commByte = element;
                args.txByte = false;
                OnCANCommActivity(args);
            }
            
            message = msg;
            return (true);
        }

        /// <summary>
        /// Request layout: byte 0 command, bytes 1-2 index low then high, byte 3 sub-index, bytes
        /// 4-5 value low then high, bytes 6-7 zero. Example: index 0x6040, subIndex 0, data 0x000F
        /// gives 2B 40 60 00 0F 00 00 00.
        /// </summary>
        public bool SendSDOData(uint id, int index, int subIndex, short data)
        {
            byte[] msg = new byte[8];

            msg[0] = 0x2B;                  // always 2b
            msg[1] = (byte)(index & 0xFF);
            msg[2] = (byte)((index >> 8) & 0xFF);
            msg[3] = (byte)(subIndex & 0xFF);
            msg[4] = (byte)(data & 0xFF);
            msg[5] = (byte)((data >> 8) & 0xFF);

            // Target ID is the node id plus 1536 (0x600), so node 5 is addressed as 0x605.
            WriteMessage(id+1536, msg);
            // Waits for the reply to arrive; the result only says whether any frame was queued,
            // not what it contains.
            Thread.Sleep(50);
            return ReadMessageQueue(out _);
        }

        public bool GetSDOData (uint id, int index, int subIndex, out short data)
        {
            byte[] msg = new byte[8];

            msg[0] = 0x40;                  // always 40
            msg[1] = (byte)(index & 0xFF);
            msg[2] = (byte)((index >> 8) & 0xFF);
            msg[3] = (byte)(subIndex & 0xFF);

            WriteMessage(id + 1536, msg);

            Thread.Sleep(50);
       
            TPCANMsg messageFromModule;
            bool rcvMsgQ = ReadMessageQueue(out messageFromModule);
            data = 0;
            if (!rcvMsgQ || messageFromModule.DATA == null)
                return false;
            // Rebuilds the echoed index from bytes 1 and 2, e.g. 0x40 and 0x60 give 0x6040; a
            // mismatch in index or sub-index returns false with data left at 0.
            int returnedIndex = messageFromModule.DATA[2];
            returnedIndex <<= 8;
            returnedIndex |= messageFromModule.DATA[1];

            int returnedSubIndex = messageFromModule.DATA[3];

            if (returnedIndex != index || returnedSubIndex != subIndex)
                return false;
            if (rcvMsgQ)
            {
                // Value is bytes 4 (low) and 5 (high); since data is a short, a high byte of 0x80
                // or more yields a negative number.
                data = messageFromModule.DATA[5];
                data <<= 8;

                data |= messageFromModule.DATA[4];
            }
            return rcvMsgQ;
        }

        public bool WriteMessage(uint id, byte [] data)
        {
            TPCANMsg Message = new TPCANMsg();
            
            Message.DATA = new byte[8];

            Message.ID = id;

            // Only the first 8 bytes are sent; an empty array gives a zero-length frame.
            if (data.Length <= 8)
                Message.LEN = Convert.ToByte(data.Length);
            else
                Message.LEN = 8;

            // Standard type means the ID is sent as an 11-bit identifier.
            Message.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;

            int i;
            
            // setup message data
            for (i = 0; i < Message.LEN; i++)
            {
                Message.DATA[i] = data[i];
                
                CANCommEventArgs args = new CANCommEventArgs();

                args.commByte = data[i];
                args.txByte = true;
                OnCANCommActivity(args);
            }
            
            // send the message
            TPCANStatus status;
            status = PCANBasic.Write(Handle, ref Message);
            return (status == TPCANStatus.PCAN_ERROR_OK);
        }

        /// <summary>
        /// Any exception from Uninitialize is swallowed so disposal never throws.
        /// </summary>
        public void Dispose()
        {
            // shut down the PCAN interface
            try
            {
                PCANBasic.Uninitialize(Handle);
            }
            catch
            {
            }
        }

        public void FilterMessageID(int id)
        {
            // Lower and upper bounds are both id, so the acceptance range is that single standard
            // ID.
            PCANBasic.FilterMessages(Handle, (uint)id, (uint)id, TPCANMode.PCAN_MODE_STANDARD);
        }

        /// <summary>
        /// commByte is one frame byte; txByte is true for sent bytes and false for received ones.
        /// </summary>
        public class CANCommEventArgs : EventArgs
        {
            public byte commByte { get; set; }

            public bool txByte { get; set; }

        }
    }
}
