using System;

namespace SolvoZo.SoundSign.Example
{
    /// <summary>
    /// Lists the attached loggers, then prints the settings and the levels of one of them
    /// </summary>
    class Program
    {
        /// <summary>
        /// Entry point
        /// </summary>
        /// <param name="args">The index of the logger to read (0 when none is given)</param>
        /// <returns>0 on success, 1 when an error occurred</returns>
        static int Main(string[] args)
        {
            try
            {
                string[] devices = SiUSBXp.ListDevices();
                for (int i = 0; i < devices.Length; i++)
                {
                    Console.WriteLine(i + ": " + devices[i]);
                }

                CR203 logger = new CR203();
                logger.Open(args.Length > 0 ? UInt32.Parse(args[0]) : 0);
                logger.ReadConfiguration();
                Console.WriteLine("Name: " + logger.Name);
                Console.WriteLine("SerialNumber: " + logger.SerialNumber);
                Console.WriteLine("Version: " + logger.Version);
                Console.WriteLine("Battery: " + logger.Battery);
                Console.WriteLine("State: " + logger.State);
                Console.WriteLine("UnreadData: " + logger.UnreadData);
                Console.WriteLine("StartTime: " + logger.StartTime);
                Console.WriteLine("StartTimeOffset: " + logger.StartTimeOffset);
                Console.WriteLine("SampleRate: " + logger.SampleRate);
                Console.WriteLine("SampleCount: " + logger.SampleCount);
                Console.WriteLine("TriggerLevel: " + logger.TriggerLevel);
                Console.WriteLine("Location: " + logger.Location);
                Console.WriteLine("Notes: " + logger.Notes);

                Console.WriteLine("Levels (dB):");
                foreach (float level in logger.ReadData())
                {
                    Console.WriteLine(level);
                }
                logger.Close();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
