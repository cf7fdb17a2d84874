/*
 * Sends a HEX file to a serial bootloader and then starts the application, returning 0 on success
 * and 1 at the first failed step. The port comes from the second argument or, if none is given,
 * from Search. Either way Connect must succeed before any packet is sent. HexFile turns records
 * into packets until it returns an empty array, and each packet goes to WriteFlash in file order.
 * The HEX file is closed before RunApplication, and the port is closed last.
 */
using System;

namespace SerialBootHost
{
    /// <summary>
    /// Writes a HEX file into the bootloader on PORT, or on the port that Search finds, then starts
    /// the application.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SerialBootHost FILE.hex [PORT]");
                return 1;
            }

            // Valid is false for a missing or empty file, so that case is caught before any serial
            // port is touched.
            HexFile hex = new HexFile(args[0]);
            if (!hex.Valid)
            {
                Console.Error.WriteLine("missing or empty HEX file: " + args[0]);
                return 1;
            }

            BootDevice device = new BootDevice();
            // A named port skips Search entirely, so Search only runs when no port argument is
            // given.
            if (args.Length > 1)
                device.SetBootPort(args[1]);
            else if (!device.Search())
            {
                Console.Error.WriteLine("no bootloader found on any serial port");
                return 1;
            }

            if (!device.Connect())
            {
                Console.Error.WriteLine("could not open the serial port");
                return 1;
            }

            int count = 0;
            hex.Open();
            // An empty array ends the loop. The end-of-file record still yields a six-byte packet
            // first, so that packet also goes through WriteFlash.
            for (byte[] packet = hex.GetNextParsedLine(); packet.Length > 0; packet = hex.GetNextParsedLine())
            {
                // Only TIMEOUT aborts the write. Any other result counts as a written packet.
                if (device.WriteFlash(packet) == BootDevice.TIMEOUT)
                {
                    Console.Error.WriteLine("the device stopped answering after " + count + " packets");
                    hex.Close();
                    device.CloseBootPort();
                    return 1;
                }
                // With the ProgramTests file this reaches 4: two flash records, one EEPROM record
                // and the end record. The configuration record is never sent.
                count++;
            }
            hex.Close();

            device.RunApplication();
            device.CloseBootPort();
            Console.WriteLine(count + " packets written; application started");
            return 0;
        }
    }
}
