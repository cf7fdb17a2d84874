/*
 * Drives a serial bootloader link through one SerialPort that every method shares, set up at
 * construction as 115200 baud 8N1 with 100 ms timeouts. Search probes each port name and leaves
 * PortName on the port that answered, so Connect opens that port next. WriteFlash sends a
 * caller-built packet between single STX and ETX bytes and returns the device's one-byte reply, or
 * TIMEOUT when the read fails. RunApplication sends command 0x08 in the same framing without
 * waiting for a reply.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SerialBootHost
{
    class BootDevice
    {
        /// <summary>
        /// STX and ETX frame every transmission; TIMEOUT is what WriteFlash returns in place of a
        /// reply byte.
        /// </summary>
        public const byte STX = 0x0F;
        public const byte ETX = 0x04;
        public const byte TIMEOUT = 0xF0;

        uint FLASH_SIZE;
        uint BOOT_FLASH_SIZE;      
        uint USER_FLASH_SIZE;  

        public byte[] BOOT_VER { get; private set; }
        public byte[] DEV_ID { get; private set; }
        public string Version { get; private set; }
        public string DeviceID { get; private set; }

        private SerialPort BootPort;

        public BootDevice()
        {
            InitBootPort();
        }

        /// <summary>
        /// No port name is set here, so SetBootPort or Search must choose one before Connect can
        /// open the port.
        /// </summary>
        private void InitBootPort()
        {
            BootPort = new SerialPort();
            BootPort.BaudRate = 115200;
            BootPort.Parity = Parity.None;
            BootPort.DataBits = 8;
            BootPort.StopBits = StopBits.One;
            BootPort.Handshake = Handshake.None;
            BootPort.ReadTimeout = 100;
            BootPort.WriteTimeout = 100;
        }

        /// <summary>
        /// Returns true only when this call opened the port; an already open port, a null port or a
        /// failed Open all give false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if ((BootPort != null) && (!BootPort.IsOpen))
                {
                    BootPort.Open();
                    return true;
                }
                else
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void CloseBootPort()
        {
            if (BootPort != null)
                if (BootPort.IsOpen)
                    try
                    {
                        BootPort.Close();
                    }
                    catch (Exception)
                    {

                    }
        }

        private void DisposeBootPort()
        {
            if (BootPort != null)
                try
                {
                    if (BootPort.IsOpen)
                        BootPort.Close();
                    BootPort.Dispose();
                }
                catch (Exception)
                {

                }
        }

        public bool Search()
        {
            string[] ports = SerialPort.GetPortNames();
            char[] Response = new char[6];
            bool Detected = false;

            foreach (string port in ports)
            {
                try
                {
                    // PortName cannot be changed while the port is open, so it is closed first.
                    if (BootPort.IsOpen)//If this port is already open then close it
                        BootPort.Close();

                    BootPort.PortName = port;
                    BootPort.Open();

                    BootPort.DiscardInBuffer();
                    BootPort.DiscardOutBuffer();

                    // The probe is eight bytes: STX, six zero bytes, ETX.
                    byte[] CheckPacket = new byte[8];
                    CheckPacket[0] = BootDevice.STX;
                    CheckPacket[7] = BootDevice.ETX;

                    this.WriteArray(CheckPacket);
                     
                    // The pause gives the device time to answer; Read then waits up to
                    // ReadTimeout, and a timeout lands in the catch.
                    Thread.Sleep(20);//Wait 

                    BootPort.Read(Response, 0, 6);

                    BootPort.DiscardInBuffer();
                    BootPort.DiscardOutBuffer();

                    // A match on the sixth character counts as found; PortName stays on this port,
                    // and without any match it stays on the last port tried.
                    if (Response[5] == ETX)
                    {
                        Detected = true;
                        CheckPacket = new byte[8];
                        CheckPacket[0] = BootDevice.STX;
                        CheckPacket[7] = BootDevice.ETX;
                        this.WriteArray(CheckPacket);
                        BootPort.Close();
                        break;
                    }
                    else
                    {
                        BootPort.Close();
                    }
                }
                catch
                {                    
                    // Any open, write or read failure moves on to the next port name.
                    Detected = false;
                    BootPort.Close();
                }
            }

            return Detected;
        }

        public void WriteArray(byte[] array)
        {
            BootPort.Write(array, 0, array.Length);
        }

        public void SetBootPort(string PortName)
        {
            if (BootPort != null)
                BootPort.PortName = PortName;
        }

        /// <summary>
        /// A packet with 4 data bytes (6 header, 4 data, 2 CRC = 12 bytes) goes out as 14 bytes:
        /// STX, the 12 bytes, ETX.
        /// </summary>
        public byte WriteFlash(byte[] packet)
        {            
            byte[] MarkerPacket = new byte[1];
            MarkerPacket[0] = BootDevice.STX;

            WriteArray(MarkerPacket);                

            WriteArray(packet);               

            MarkerPacket = new byte[1];
            MarkerPacket[0] = BootDevice.ETX;
            WriteArray(MarkerPacket);
            try
            {
                // ReadByte waits up to 100 ms, and any exception from the read, including a
                // timeout, returns TIMEOUT.
                return (byte)BootPort.ReadByte();
            }
            catch (Exception)
            {
                return TIMEOUT;                               
            }            
        }

        /// <summary>
        /// On the wire this is eight bytes, STX, 0x08, five zeros and ETX, and no reply is read.
        /// </summary>
        public void RunApplication()
        {
            //Send STX, CMD, DATA and ETX
            byte[] packet = new byte[1];
            packet[0] = BootDevice.STX;
            WriteArray(packet);

            //if array has no data set array length to 0
            packet = new byte[6];
            // Command 0x08 with the same 6-byte header as a write: address, reserved and count all 0.
            packet[0] = 0x08;
            WriteArray(packet);

            packet = new byte[1];
            packet[0] = BootDevice.ETX;
            WriteArray(packet);
        }
    }
}
