using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SolvoZo.SMS.Error;

namespace SolvoZo.SoundSign
{
    /// <summary>
    /// Class providing access to the CR:203 sound logger
    /// </summary>
    class CR203
    {
        /// <summary>
        /// Possible battery states
        /// </summary>
        public enum BatteryState
        {
            Good = 0,
            Low,
            Empty
        }

        /// <summary>
        /// Possible logger states
        /// </summary>
        public enum LoggerState
        {
            Running = 0,
            DelayStart,
            Stopped
        }
        private SiUSBXp comms;

        /// <summary>
        /// Local copy of 256 byte configuration block
        /// </summary>
        private byte[] configBlock;

        /// <summary>
        /// Indicates if advanced configuration setting has been changed (Locations or Notes)
        /// </summary>
        private bool advancedConfigChanged;

        /// <summary>
        /// Default name assigned to the logger
        /// </summary>
        private const string DEFAULT_NAME = "CR:203";

        /// <summary>
        /// Type for Sound Logger
        /// </summary>
        private const byte DEFAULT_TYPE = 0x4D;

        /// <summary>
        /// Default trigger level in dB
        /// </summary>
        public const float DEFAULT_TRIGGER_LEVEL = 70.0f;

        /// <summary>
        /// When reading data the maximum number of bytes that will be read in a single packet
        /// </summary>
        private const int MAX_PACKET_SIZE_READ = 512;

        /// <summary>
        /// Constructor
        /// </summary>
        public CR203()
        {
            comms = new SiUSBXp();
            configBlock = null;
            advancedConfigChanged = false;
        }

        /// <summary>
        /// Gets/sets the device type. To write the type, comms type register must be unlocked (valid serial codes must be set)
        /// </summary>
        private byte Type
        {
            get
            {
                if (configBlock == null)
                {
                    Logger.Error("Error.CR203", "No config");
                    throw new InvalidOperationException("NC");
                }
                if (configBlock.Length != 256)
                {
                    Logger.Error("Error.CR203", "Wrong blocksize");
                    throw new InvalidOperationException("WBS");
                }
                //Type values are listed as 4, 5, 6, 7 for comms buffer definition
                //We have seen 0x4D (which is the hex for ASCII M) hence, S1 type logger on QA has a Comms type of 0x4D
                if ((configBlock[0] < 4) || (configBlock[0] > 7))
                {
                    if (configBlock[0] != DEFAULT_TYPE)
                    {
                        Logger.Error("Error.CR203", "Not Fabrikam Logger");
                        throw new InvalidOperationException("NCL");
                    }
                }
                return configBlock[0];
            }
            set
            {
                // The type byte is only sent in the protected block, which is why the flag is set
                // here.
                configBlock[0] = value;
                //Because changing the type is advanced (comms only) mark the configuration as changed
                advancedConfigChanged = true;
            }
        }

        /// <summary>
        /// Gets/sets the name of the logger
        /// </summary>
        public string Name
        {
            get
            {
                CheckConfigBlock();
                // 16 ASCII bytes from offset 2, with trailing nulls removed.
                return Encoding.ASCII.GetString(configBlock, 2, 16).Trim('\0');
            }
            private set
            {
                // Longer names are cut to 16 bytes, and non-ASCII characters become '?'. A null
                // value throws.
                Array.Copy(Encoding.ASCII.GetBytes(value.PadRight(16, '\0')), 0, configBlock, 2, 16);
            }
        }

        /// <summary>
        /// Gets/sets the start date and time of the logger
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                CheckConfigBlock();
                try
                {
                    // The block stores the time as hour, minute, second (18 to 20), then day,
                    // month, and year after 2000 (21 to 23). Out-of-range fields such as month 0
                    // give DateTime.MinValue instead of throwing.
                    return new DateTime(configBlock[23] + 2000, configBlock[22], configBlock[21],
                        configBlock[18], configBlock[19], configBlock[20]);

                }
                catch (ArgumentException)
                {
                    return new DateTime();
                }


            }
            set
            {
                // The year is stored as one byte past 2000, so 2024 is stored as 24; years outside
                // 2000 to 2255 wrap.
                configBlock[23] = (byte)(value.Year - 2000);
                configBlock[22] = (byte)value.Month;
                configBlock[21] = (byte)value.Day;
                configBlock[18] = (byte)value.Hour;
                configBlock[19] = (byte)value.Minute;
                configBlock[20] = (byte)value.Second;
            }
        }

        /// <summary>
        /// Gets/sets the start time offset of the logger (i.e. delayed start)
        /// </summary>
        public uint StartTimeOffset
        {
            get
            {
                CheckConfigBlock();
                // Little-endian on the usual x86 hosts; zero means no delayed start (see State).
                return BitConverter.ToUInt32(configBlock, 24);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, configBlock, 24, 4);
            }
        }

        /// <summary>
        /// Gets/sets the sample rate in milliseconds. Must be multiple of 100!
        /// </summary>
        public int SampleRate
        {
            get
            {
                CheckConfigBlock();
                return BitConverter.ToUInt16(configBlock, 28);
            }
            set
            {
                // Values above 65535 lose their high bits in the cast.
                Array.Copy(BitConverter.GetBytes((UInt16)value), 0, configBlock, 28, 2);
            }
        }

        /// <summary>
        /// Gets the number of logged samples
        /// </summary>
        public int SampleCount
        {
            get
            {
                CheckConfigBlock();
                // 16-bit count, so a download never exceeds 65535 samples (131070 bytes).
                return BitConverter.ToUInt16(configBlock, 30);
            }
        }

        /// <summary>
        /// Gets M (used for calibration)
        /// </summary>
        private float M
        {
            get
            {
                CheckConfigBlock();
                return BitConverter.ToSingle(configBlock, 36);
            }
        }

        /// <summary>
        /// Gets C (used for calibration)
        /// </summary>
        private float C
        {
            get
            {
                CheckConfigBlock();
                return BitConverter.ToSingle(configBlock, 40);
            }
        }

        /// <summary>
        /// Gets scaling factor (used for calibration)
        /// </summary>
        private float ScalingFactor
        {
            get
            {
                CheckConfigBlock();
                return BitConverter.ToSingle(configBlock, 108);
            }
        }

        /// <summary>
        /// Gets the battery state
        /// </summary>
        public BatteryState Battery
        {
            get
            {
                CheckConfigBlock();
                // Status byte 32: bit 0 logging, bit 1 unread data, bit 2 low battery, bit 3 empty
                // battery.
                byte bmask = configBlock[32];
                //If the low flag is set but the empty flag is not set we would have a low battery state
                //NB: Both flags will be set if the battery is actually empty.
                byte low = 4;
                byte empty = 8;
                // Empty is tested first because an empty battery also sets the low bit.
                if ((bmask & empty) == empty)
                {
                    return BatteryState.Empty;
                }
                if ((bmask & low) == low)
                {
                    return BatteryState.Low;
                }
                return BatteryState.Good;
            }
        }

        /// <summary>
        /// Gets the logger serial number
        /// </summary>
        public long SerialNumber
        {
            get
            {
                CheckConfigBlock();
                // Returned as long so the full unsigned 32-bit range fits.
                return BitConverter.ToUInt32(configBlock, 52);
            }
        }

        /// <summary>
        /// Gets the firmware version
        /// </summary>
        public string Version
        {
            get
            {
                CheckConfigBlock();
                // Exactly 4 ASCII characters; nulls are not trimmed.
                return Encoding.ASCII.GetString(configBlock, 48, 4);
            }
        }

        /// <summary>
        /// Gets/sets a string describing the location of this logger
        /// </summary>
        public string Location
        {
            get
            {
                CheckConfigBlock();
                return Encoding.ASCII.GetString(configBlock, 68, 40).Trim('\0');
            }
            set
            {
                Array.Copy(Encoding.ASCII.GetBytes(value.PadRight(40, '\0')), 0, configBlock, 68, 40);
            }
        }

        /// <summary>
        /// Gets/sets notes regarding this logger
        /// </summary>
        public string Notes
        {
            get
            {
                CheckConfigBlock();
                // Notes are split across 114 to 213 and 216 to 255, skipping the two bytes at 214
                // and 215 that the protected write sends separately.
                return (Encoding.ASCII.GetString(configBlock, 114, 100) + Encoding.ASCII.GetString(configBlock, 216, 40)).Trim('\0');
            }
            set
            {
                // Text longer than 140 characters is cut to 140.
                byte[] bytes = Encoding.ASCII.GetBytes(value.PadRight(140, '\0'));
                Array.Copy(bytes, 0, configBlock, 114, 100);
                Array.Copy(bytes, 100, configBlock, 216, 40);
                //Because changing the notes is advanced (comms only) mark the configuration as changed
                advancedConfigChanged = true;
            }
        }

        /// <summary>
        /// Gets/sets the trigger level. Logger will only record samples when the level is exceeded
        /// NB: A value of zero will ensure that all samples are recorded
        /// </summary>
        public float TriggerLevel
        {
            get
            {
                CheckConfigBlock();
                return BitConverter.ToSingle(configBlock, 58);
            }
            set
            {
                Array.Copy(BitConverter.GetBytes(value), 0, configBlock, 58, 4);
            }
        }

        /// <summary>
        /// Gets/sets the logger state. Can be assigned DelayStart to enable a delayed start (must specify start time offset)
        /// </summary>
        public LoggerState State
        {
            get
            {
                CheckConfigBlock();
                byte state = configBlock[32];
                byte logging = 1;
                //If the least significant bit of internal state is SET the device is logging or has logged data...
                if ((state & logging) == logging)
                {
                    //The difference between logging and delay start is whether the start-time-offset has been set or not
                    if (StartTimeOffset > 0)
                    {
                        return LoggerState.DelayStart;
                    }
                    return LoggerState.Running;
                }
                return LoggerState.Stopped;
            }
            set
            {
                // DelayStart sets the same bit as Running, so StartTimeOffset must also be set for
                // the state to read back as DelayStart. Setters do not call CheckConfigBlock, so
                // they throw if no block has been read.
                if ((value == LoggerState.Running) || (value == LoggerState.DelayStart))
                {
                    byte state = configBlock[32];
                    //Set the least significant bit of internal state
                    byte logging = 1;
                    state = (byte)(state | logging);
                    //Is this different from current state? Technically not required but this is best practice...
                    configBlock[32] = state;
                }
                else
                {
                    //Changing state to stopped
                    byte state = configBlock[32];
                    //Mask off the internal state's least significant bit to set it to logging = false...
                    byte logging = (byte)(1 ^ 0xFF);
                    // Clears only bit 0 and leaves the unread-data and battery bits as they were.
                    state = (byte)(state & logging);
                    //Is this different from current state? Technically not required but this is best practice...
                    configBlock[32] = state;
                }
            }
        }

        /// <summary>
        /// Gets if the logger has unread data or not
        /// </summary>
        public bool UnreadData
        {
            get
            {
                CheckConfigBlock();
                byte bmask = configBlock[32];
                byte data = 2;
                if ((bmask & data) == data)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Validates the config block
        /// </summary>
        private void CheckConfigBlock()
        {
            if (configBlock == null)
            {
                Logger.Error("Error.CR203", "No config");
                throw new InvalidOperationException("NC");
            }
            if (configBlock.Length != 256)
            {
                Logger.Error("Error.CR203", "Wrong blocksize");
                throw new InvalidOperationException("WBS");
            }
            // Stricter than the Type getter: only 0x4D passes.
            if (configBlock[0] != DEFAULT_TYPE)
            {
                Logger.Error("Error.CR203", "Not Fabrikam Logger");
                throw new InvalidOperationException("NCL");
            }
        }

        /// <summary>
        /// Opens the connection to the logger
        /// </summary>
        /// <param name="devId">The Device ID of the logger</param>
        public void Open(uint devId)
        {
            comms.Open(devId);
        }

        /// <summary>
        /// Closes the connection to the logger
        /// </summary>
        public void Close()
        {
            comms.Close();
        }

        /// <summary>
        /// Reads the configuration block from the logger
        /// </summary>
        public void ReadConfiguration()
        {
            // Cleared first so that a failed read leaves no stale block behind; the getters then
            // throw until a read succeeds.
            configBlock = null;
            byte[] command = new byte[] { 0x00, 0xFF, 0xFF };
            // Command 0x00 requests the configuration block; the reply starts with 0x02 followed
            // by a 16-bit length.
            comms.DeviceWrite(command, (uint)command.Length);

            byte[] header = new byte[3];
            uint bytesRead = comms.DeviceRead(header, (uint)header.Length);

            if ((bytesRead == 3) && (header[0] == 0x02))
            {
                // The reply length is little-endian in header bytes 1 and 2; for example 0x02,
                // 0x00, 0x01 gives 256, the size every getter requires.
                int dataLength = (header[1] & 0xFF) | ((header[2] << 0x08) & 0xFF00);
                byte[] readBlock = new byte[dataLength];
                if (comms.DeviceRead(readBlock, (uint)dataLength) == dataLength)
                {
                    configBlock = readBlock;
                }
            }
            else
            {
                Logger.Error("Error.CR203", "Cannot read configuraton");
                throw new IOException("CRC");
            }
            // If the block came back short, configBlock is still null here and Type throws
            // InvalidOperationException rather than IOException.
            if (Type != DEFAULT_TYPE)
            {
                Logger.Error("Error.CR203", "Not Fabrikam Logger");
                throw new IOException("NCL");
            }
        }

        /// <summary>
        /// Writes the configuration block to the logger. This function also sends the advanced configuration if configuration has been changed
        /// </summary>
        public void WriteConfiguration()
        {
            // Byte 1 set to 0x00 marks an ordinary write; the protected write sends 0x04 in the
            // same place.
            configBlock[1] = 0x00;
            WriteConfiguration(configBlock);

            if (advancedConfigChanged)
            {
                WriteConfigurationProtected();
                // Cleared only after both writes return, so if either throws the protected block
                // is sent again on the next call.
                advancedConfigChanged = false;
            }
        }

        /// <summary>
        /// Writes the portion of the configuration block that is constrained to being set in comms mode only
        /// </summary>
        private void WriteConfigurationProtected()
        {
            // Every byte not copied below is sent as zero.
            byte[] block = new byte[configBlock.Length];
            //We can only write the following configuration:
            block[0] = configBlock[0];          //Type
            block[1] = 0x04;                    //Indicates advanced (comms only) configuration is being sent

            // The two bytes at 214 and 215 go out swapped, and M and C go out with their byte
            // order reversed, while the scaling factor keeps its stored order.
            block[4] = configBlock[215];        //CF1
            block[5] = configBlock[214];        //CF2

            block[8] = configBlock[39];         //M1               
            block[9] = configBlock[38];         //M2               
            block[10] = configBlock[37];        //M3               
            block[11] = configBlock[36];        //M4               

            block[12] = configBlock[43];        //C1               
            block[13] = configBlock[42];        //C2               
            block[14] = configBlock[41];        //C3                
            block[15] = configBlock[40];        //C4               

            block[16] = configBlock[108];       //SF1              
            block[17] = configBlock[109];       //SF2              
            block[18] = configBlock[110];       //SF3              
            block[19] = configBlock[111];       //SF4             
                                                                      
            //It appears the serial number does not need to be part of this configuration block but if modified the logger will not respond           
            block[52] = configBlock[52];        //Serial No              
            block[53] = configBlock[53];        //Serial No              
            block[54] = configBlock[54];        //Serial No              
            block[55] = configBlock[55];        //Serial No              

            // Copies offsets 128 to 213, which is the tail of the first Notes range that starts at
            // 114.
            Array.Copy(configBlock, 128, block, 128, 86);

            WriteConfiguration(block);
        }

        /// <summary>
        /// Writes the given configuration block to the logger
        /// </summary>
        /// <param name="block">The configuration block to write</param>
        private void WriteConfiguration(byte[] block)
        {
            byte[] command = new byte[] { 0x01, 0x00, 0x00 };
            // The length goes out little-endian, so 256 is sent as 0x00, 0x01.
            command[1] = (byte)(block.Length & 0x00FF);
            command[2] = (byte)((block.Length & 0xFF00) >> 0x08);
            comms.DeviceWrite(command, (uint)command.Length);
            comms.DeviceWrite(block, (uint)block.Length);
            byte[] ack = new byte[1];
            // The device acknowledges with a single 0xFF byte; a short read or any other value is
            // reported as IOException.
            if ((comms.DeviceRead(ack, (uint)ack.Length) != 1) || (ack[0] != 0xFF))
            {
                throw new IOException();
            }
        }

        /// <summary>
        /// Reads the data from the logger
        /// </summary>
        /// <returns>An array of decibel values</returns>
        public float[] ReadData()
        {
            List<float> data = new List<float>();

            // Calibration comes from the cached block, so ReadConfiguration must have succeeded
            // first or CheckConfigBlock throws.
            float M = this.M;
            float C = this.C;
            float scalingFactor = this.ScalingFactor;

            // Command 0x03 requests the stored samples.
            byte[] command = new byte[] { 0x03, 0xFF, 0xFF };
            comms.DeviceWrite(command, (uint)command.Length);

            byte[] header = new byte[3];
            uint bytesRead = comms.DeviceRead(header, (uint)header.Length);

            if ((bytesRead == 3) && (header[0] == 0x02))
            {
                // The length in the reply header is not used; the count comes from the cached
                // SampleCount, so it only reflects the last ReadConfiguration.
                int dataLength = SampleCount * 2;       //2 bytes for each sample
                // Ceiling division: 600 samples make 1200 bytes, which is two 512-byte packets
                // plus one of 176, so three packets.
                int readPackets = dataLength / MAX_PACKET_SIZE_READ + (((dataLength % MAX_PACKET_SIZE_READ) > 0) ? 1 : 0);
                int packet = 0;
                int totalBytesRead = 0;
                while (packet < readPackets)
                {
                    int bytesToRead = 0;
                    if (dataLength - totalBytesRead < MAX_PACKET_SIZE_READ)
                    {
                        bytesToRead = dataLength - totalBytesRead;
                    }
                    else
                    {
                        bytesToRead = MAX_PACKET_SIZE_READ;
                    }
                    byte[] readBlock = new byte[bytesToRead];

                    bytesRead = comms.DeviceRead(readBlock, (uint)bytesToRead);
                    for (uint i = 0; i < bytesRead; i += 2)
                    {
                        // Samples arrive high byte first, so the bytes are swapped before
                        // BitConverter; for example 0x01, 0x2C gives 300.
                        UInt16 raw = BitConverter.ToUInt16(new byte[] { readBlock[i + 1], readBlock[i] }, 0);
                        // Calibrated value = (M * raw + C) * scalingFactor.
                        float value = M * raw + C;
                        data.Add(value * scalingFactor);
                    }

                    totalBytesRead += (int)bytesRead;
                    packet++;
                }
            }
            // Runs whether or not the header was accepted; a rejected header returns an empty
            // array with no exception.
            comms.Reset();
            float conversionFactor = 0;
            float conversionOffset = 0;
            if (TriggerLevel >= 80)
            {
                conversionFactor = 4.69f;
                conversionOffset = 1.6f;
            }
            else
            {
                conversionFactor = 4.69f;
                conversionOffset = 1.6f;
            }

            for (int i = 0; i < data.Count; i ++)
			{
                //Linear: Result = 4.69 x Input + 1.6
                data[i] = (float)Math.Round((conversionFactor * data[i] + conversionOffset), 1);
                // Results below 10 dB after rounding are reported as 0; for example an input of
                // 1.5 gives 4.69 * 1.5 + 1.6 = 8.635, which rounds to 8.6 and becomes 0.
                if (data[i] < 10)
                {
                    data[i] = 0;
                }
			}

            return data.ToArray();
        }
    }
}
