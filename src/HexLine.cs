using System;

namespace SerialBootHost
{
    /// <summary>
    /// One parsed Intel HEX record line.
    /// </summary>
    public class HexLine
    {
        public char LineMarker { get; private set;  }
        public byte ByteCount { get; private set; }
        public int Address { get; private set; }
        public byte Type { get; private set; }
        public byte[] Data { get; private set; }
        public byte Checksum { get; private set; }
        public char[] LineArray { get; private set; }
        public string Line { get; private set; }
        public bool Valid { get; private set; }

        /// <summary>
        /// Fields stay at defaults when the line is null, empty or does not start with ':'.
        /// </summary>
        public HexLine(string line)
        {            
            this.Line = line;
            this.Valid = IsLineValid();

            if (Valid)
            {
                ParseLine();                               
            }

        }

        private bool IsLineValid()
        {
            if (Line == null)//if passed line is a null, return false
                return false;

            LineArray = Line.ToCharArray();

            if (LineArray.Length == 0 || LineArray[0] != ':')//must begin with ':' to be valid
                return false;

            return true;
        }

        private bool ParseLine()
        {
            LineMarker = Convert.ToChar(Line.Substring(0, 1));
            // Fixed layout: count at 1, address at 3, type at 7, data from 9, two hex digits per
            // byte.
            ByteCount = System.Convert.ToByte(Line.Substring(1, 2), 16);
            Address = System.Convert.ToInt32(Line.Substring(3, 4), 16);
            Type = System.Convert.ToByte(Line.Substring(7, 2), 16);

            if(Type == 0x04)
                Address = System.Convert.ToInt32(Line.Substring(9, ByteCount * 2), 16) << 16;//get the address of the marker and store it in address

            if (Type == 0x02)
                Address = System.Convert.ToInt32(Line.Substring(9, ByteCount * 2), 16) << 04;//get the address of the marker and store it in address

            if (Type == 0x00)
            {
                Data = new byte[ByteCount];
                //get data for each byte and place it into the Data array
                int i;
                for (i = 0; i < ByteCount; i++)
                {
                    Data[i] = System.Convert.ToByte(Line.Substring(9 + (i * 2), 2), 16);
                }

                // The checksum is stored but never checked against the record.
                Checksum = System.Convert.ToByte(Line.Substring(9 + (i*2), 2), 16);
            }
            else
            {
                // Non-data records get an empty Data array so ToString can always loop over it.
                Data = new byte[0];
            }           

            return true;
        }

        public override string ToString()
        {
            string str = "";

            str += "Type: " + Type.ToString("X2");
            str += ", Address: " + Address.ToString("X8");
            str += ", Count: " + ByteCount.ToString("X2");
            
            str += ", Data: ";
            foreach (byte b in Data)//write values of data array to string
                str += " " + b.ToString("X2");

            return str;
        }
    }
}
