using System;
using System.IO;

namespace SerialBootHost
{
    /// <summary>
    /// Reads an Intel HEX file one record at a time and turns each data record into a device write
    /// packet.
    /// </summary>
    class HexFile
    {
        public string Location { get; private set; }
        public FileInfo  Info { get; private set; }
        public bool Valid { get; private set; }
        public int AddressMarker { get; private set; }

        private StreamReader FileReader;
        private HexLine CurrentLine;

        /// <summary>
        /// Valid stays false for a missing or empty file, and Location is then unset.
        /// </summary>
        public HexFile(string file_location)
        {
            if (File.Exists(file_location))
            {
                Info = new FileInfo(file_location);
                if (Info.Length > 0)
                {
                    this.Location = file_location;
                    this.Valid = true;
                    this.AddressMarker = 0;
                }                
            }   
        }

        //12BByyyy00xxxxxxxxxxxxxxxxxxxxxxxxxCC
        public byte[] GetNextParsedLine()
        {
            // Open must be called first; an empty array means the end of the file was reached.
            byte[] PacketToMCU;
            if (FileReader.Peek() > -1)//check if there are more lines
            { 
                while(true)//repeat until a normal packet appears, slim chance of a crash            
                {
                    CurrentLine = new HexLine(FileReader.ReadLine());
                    //If this is a new address marker, get the next line
                    if(CurrentLine.Type == 0x04 || CurrentLine.Type == 0x02)
                    {
                        // Extended address records set the base for later data records; the line
                        // right after one is read at once without a check for end of file.
                        this.AddressMarker = CurrentLine.Address;
                        CurrentLine = new HexLine(FileReader.ReadLine());
                    }

                    if (CurrentLine.Type == 0x00) //if this is a valid line, create a send packet
                    {
                        int CurrentAddress = CurrentLine.Address + AddressMarker;

                        PacketToMCU = new byte[6 + (CurrentLine.ByteCount) + 2];//Width of one packet: 6 header bytes + data + CRC 2                        

                        // Data between 0x300000 and 0xF00000 is configuration space and is never
                        // sent; the loop reads the next record instead.
                        if(CurrentAddress >= 0x300000 && CurrentAddress < 0xF00000)//is this the configuration word? discard this packet
                        {                            
                            continue;//skip this packet and create a new one
                        }
                        else
                        {

                            if (CurrentAddress >= 0xF00000)//is this an EEDATA target ?
                            {
                                // EEPROM addresses keep only their low 16 bits, so 0xF00010
                                // becomes 0x0010, sent with command 0x05.
                                CurrentAddress &= 0xFFFF;//keep only the lower 16 bits to make this a builtin address
                                PacketToMCU[0] = 0x05;
                            }
                            else
                            {
                                PacketToMCU[0] = 0x02;//This is for user code
                            }


                            //Get bytes that make up address into PacketToMCU array
                            byte[] bytes_of_address = BitConverter.GetBytes(CurrentAddress);
                            // The address goes out least significant byte first, whatever the host
                            // byte order.
                            if (BitConverter.IsLittleEndian)
                            {
                                PacketToMCU[1] = bytes_of_address[0];//U - jj
                                PacketToMCU[2] = bytes_of_address[1];//H - xx
                                PacketToMCU[3] = bytes_of_address[2];//L - dd
                            }
                            else
                            {
                                PacketToMCU[1] = bytes_of_address[3];
                                PacketToMCU[2] = bytes_of_address[2];
                                PacketToMCU[3] = bytes_of_address[1];
                            }

                            PacketToMCU[4] = 00;//Reserved, required to be 0x00
                            PacketToMCU[5] = CurrentLine.ByteCount;//Number of data bytes

                            //Copy all data bytes into PacketToMCU array to create a flash packet
                            for (int i = 6; i < (CurrentLine.ByteCount + 6); i++)
                            {                            
                                PacketToMCU[i] = CurrentLine.Data[i - 6];
                            }

                            //Calculate CRC and place it as the last two indexes in the PacketToMCU array
                            byte[] CRC_DATA = new byte[PacketToMCU.Length - 8];
                            Array.Copy(PacketToMCU, 6, CRC_DATA, 0, PacketToMCU.Length - 8);
                            ushort CRC = crc16(CRC_DATA);

                            //take low and high byte and add it to end of packet
                            PacketToMCU[PacketToMCU.Length - 2] = low(CRC);
                            PacketToMCU[PacketToMCU.Length - 1] = high(CRC);

                            break;
                        }
                    }
                    else//this is an EoF packet
                    {
                        // Any record that is not data or an address marker, such as the end
                        // record, becomes a 6-byte packet with no data and no CRC.
                        byte[] bytes_of_address = BitConverter.GetBytes(CurrentLine.Address + AddressMarker);

                        PacketToMCU = new byte[6 + CurrentLine.ByteCount];

                        PacketToMCU[0] = 0x02;
                        PacketToMCU[1] = bytes_of_address[0];//U - jj
                        PacketToMCU[2] = bytes_of_address[1];//H - xx
                        PacketToMCU[3] = bytes_of_address[2];//L - dd
                        PacketToMCU[4] = 0x00;//Reserved, required to be 0x00
                        PacketToMCU[5] = 0x00;//Number of data bytes
                    }
                    break;
                }
            }
            else //if no more data exists then send back empty packet
            {
                return new byte[0];
            }     
            
            return PacketToMCU;//returns crafted packet
        }

        public void Open()
        {
            FileReader = new StreamReader(Location);
        }

        public void Close()
        {
            FileReader.Dispose();
        }

        /// <summary>
        /// CRC-16/CCITT with initial value 0xFFFF, processed a byte at a time without a table.
        /// </summary>
        private UInt16 crc16(byte[] data)
        {
            UInt16 crc = 0xFFFF;
            foreach (byte b in data)
            {
                byte x = (byte)((crc >> 8) ^ b);
                x ^= (byte)(x >> 4);
                crc = (ushort)((crc << 8) ^ (x << 12) ^ (x << 5) ^ x);
            }
            return crc;
        }

        private byte low(UInt16 word)
        {
            return (byte)(word);
        }

        private byte high(UInt16 word)
        {
            return (byte)(word >> 8);
        }
    }
}
