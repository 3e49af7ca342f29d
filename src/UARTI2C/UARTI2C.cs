/*
 * Drives an I2C bus through a serial-attached bridge. Setting Name creates a 9600-baud SerialPort,
 * OpenPort opens it, and ClosePort closes and disposes it. Each transfer takes SlaveAddress,
 * SendBytes, SendByteCount and ReceiveByteCount from instance state, sends one framed
 * write-then-read command and fills BytesReceived. The overloads set that state and run the
 * transfer in a single call.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

namespace UARTI2C
{
    /// <summary>
    /// Class for UART to I2C driver/library
    /// </summary>
    public class UARTI2c
    {
        #region Class Declarations & Initializations

        private string inidir = @"C:\Windows\ATE.ini";

        //create enumeration of commands accepted by device
        private enum MAILCOMMAND : byte { COMMAND_5_3 = 0xA0, COMMAND_5_5 = 0xA1, COMMAND_5_7 = 0xA2, COMMAND_5_11 = 0xA3,
            COMMAND_5_8 = 0xA4, COMMAND_5_13 = 0xA5, COMMAND_5_15 = 0xA6, COMMAND_5_17 = 0xA7, COMMAND_5_19 = 0xA8, PORTD_OUTPUT = 0xA9,
         BLOCK_WRITE_TEMP_SENSOR = 0xAA, BLOCK_READ_TEMP_SENSOR = 0xAB, PORTB_OUTPUT = 0xAC, SEQUENTIAL_READ_24C32 = 0xAD, QUICKSTOP_COMMAND = 0xAE,
         SET_I2C_BAUD = 0xAF, SET_TRISB = 0xB0, SET_TRISD = 0xB1, READ_PORTB = 0xB2, READ_PORTD = 0xB3, Set_TRISA = 0xB4, READ_PORTA = 0xB5,
         PORTA_OUTPUT = 0xB6, Get_Data_Check = 0xB7, STORE_DATA_CHECK = 0xB8, Enable_PWM = 0xB9, DISABLE_PWM = 0xBA, SEQUENTIAL_READ_BURST = 0xBB,
         VERSION_INFO_QUERY = 0xBC, OPEN_SPI = 0xBD, TRANSMIT_RECEIVE_SPI = 0xBE, OPEN_I2C = 0xBF, RESET_ALL = 0xC0, I2CWRITEANDREAD = 0xC1}
        

        #region Array to hold bytes received
        private byte[] _bytesreceived = null;
        #endregion

        #region Array to Send bytes available
 
        private byte[] _sendbytes = null;
        #endregion

        #region Integer that holds number of bytes received
      
        private int _receivebytecount;
        #endregion

        #region buffer for sendbytecount
        private byte _sendbytecount = 0;
        #endregion

        #region buffer for slave
        private byte _slaveAddress = 0;
        #endregion

        #region Instance Variable to hold name of port
      
        private string _name;
        #endregion

        #region Serial Port Class
        private SerialPort serial;
        #endregion
        #endregion

        #region Class Constant Declarations
      
        private const byte HEADER_FRAME = 0x18;
        #endregion
        #region Class Property Declarations

        #region Property to return the first two received bytes as an int
        /// <summary>
        /// Combines the first two received bytes low byte first: {0x34, 0x12} gives 0x1234. Returns
        /// 0 for fewer than two bytes; before any transfer BytesReceived is null, and reading this
        /// throws.
        /// </summary>
        public int IntReceived
        {
            get
            {
                if (BytesReceived.Length > 1)
                    return BytesReceived[1] << 8 | BytesReceived[0];
                else
                    return 0;
            }
        }
        #endregion

        #region Property to return bytes received
        public byte[] BytesReceived
        {
            get { return _bytesreceived; }
            set { _bytesreceived = value; }
        }
        #endregion

        #region Property that returns an array of Sending bytes available 
        public byte[] SendBytes
        {
            get { return _sendbytes; }
            set { _sendbytes = value; }
        }
        #endregion

        #region Property for the number of bytes to send
      
        public byte SendByteCount
        {
            get { return _sendbytecount; }
            set { _sendbytecount = value; }
        }
        #endregion

        #region Property to set the byte to send to the slave
        public byte SlaveAddress
        {
            set
            {
                _slaveAddress = value;
            }
            get
            {
                return _slaveAddress;
            }
        }
        #endregion
        /// <summary>
        /// Property that returns an int reading of the number of bytes to receive
        /// </summary>
        public int ReceiveByteCount
        {
            get { return _receivebytecount; }
            set { _receivebytecount = value; }
        }
/// <summary>
/// Property to return a string of comport name
/// </summary>
public string Name
{
    get
    {
        return _name;
    }
    set
    {
        // Replaces the port object. An old port that is open is closed and disposed first. A new
        // port with 9600 baud, 8 data bits, no parity and one stop bit is then created and left
        // closed until OpenPort.
        if (serial != null)
        {
            if (serial.IsOpen)
            {
                serial.Close();
                serial.Dispose();
            }
        }
        _name = value;

        serial = new SerialPort(_name, 9600,
           Parity.None, 8, StopBits.One);

        // ReadTimeout of 150 ms makes ReadByte throw TimeoutException when the bridge stops
        // answering; I2cWriteRead treats that as a retry.
        serial.ReadBufferSize = 100;
        serial.WriteBufferSize = 100;
        //determine optional timeout to throw timeout exception
        serial.ReadTimeout = 150;
    }
}
#endregion

#region Class Methods

#region Refactored Methods for I2C






/// <summary>
/// Sends one write-then-read frame and reads the reply into BytesReceived, trying up to three
/// times. A closed port, denied access or an IO failure returns false at once. Any other exception
/// counts as a retry, such as a read timeout, an error status, or a SendBytes shorter than
/// SendByteCount.
/// </summary>
public bool I2cWriteRead()
{
    // Allocated once for all attempts; after a failure it holds zeros or the bytes of the last
    // attempt, and the out overload still hands it back.
    _bytesreceived = new byte[_receivebytecount];
    int retry = 0;

    do
    {

        try
        {

            // 5 ms pause before every attempt, including the first.
            Thread.Sleep(5);
            byte chksum = 0;
            // Frame layout: header, length, command, slave address, tx count, rx count high and
            // low, the tx bytes, then the checksum, so 8 + n bytes for n data bytes. The length
            // byte 5 + n counts the command, the address, the three count bytes and the data.
            byte[] bytestosend = new byte[8 + _sendbytecount];

            // Flush buffer
            serial.DiscardInBuffer();

            // Stale input from an earlier attempt has just been discarded, so the first byte read
            // back belongs to this frame.
            bytestosend[0] = 0x10;    // Header frame
            bytestosend[1] = (byte)(5 + _sendbytecount); // Length Frame 
            bytestosend[2] = (byte)MAILCOMMAND.I2CWRITEANDREAD;
            bytestosend[3] = _slaveAddress;        // chip address       
            bytestosend[4] = _sendbytecount;        // tx data lengt
            bytestosend[5] = (byte)(_receivebytecount >> 8);   // rx data length
            bytestosend[6] = (byte)_receivebytecount;   // rx data length

            for (int i = 0; i < _sendbytecount; i++)
            {
                bytestosend[7 + i] = SendBytes[i];
            }

            // The checksum slot is still 0 during this sum, so the checksum is the low 8 bits of
            // the sum of all other bytes. Sending 0, 32 with 16 bytes to read gives 0x10 + 0x07 +
            // 0xC1 + addr + 0x02 + 0x00 + 0x10 + 0x00 + 0x20 = 266 + addr, that is (10 + addr) mod
            // 256.
            for (int i = 0; i < (8 + _sendbytecount); i++)
            {
                chksum += bytestosend[i];
            }

            bytestosend[7 + _sendbytecount] = chksum;    // checksum data

            Trace.WriteLine("Tx: " + ByteArrayToString(SendBytes ?? new byte[0]).ToUpper());
            serial.Write(bytestosend, 0, 8 + _sendbytecount); //send data

            //step 1 check if i2c read error
            if (serial.ReadByte() == 0x01) throw new Exception("I2C Read Error.");

            // After the status byte, exactly ReceiveByteCount data bytes are read; any ReadByte
            // that times out restarts the attempt.
            for (int i = 0; i < _receivebytecount; i++)
            {
                _bytesreceived[i] = (byte)serial.ReadByte();
            }

            //For debug logging
            Trace.WriteLine("Rx: " + ByteArrayToString(_bytesreceived).ToUpper());

            return true;
        }


        catch (InvalidOperationException ex)
        {
            Trace.TraceError(ex.Message);
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            Trace.TraceError(ex.Message);
            return false;
        }
        catch (System.IO.IOException ex)
        {
            Trace.TraceError(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            // Only this path retries; after the third failure the loop ends and false is returned.
            retry++;
            Trace.WriteLine(ex.ToString());
            Trace.WriteLine("RETRY " + retry);
        }

    } while (retry < 3);

    return false;
}





#endregion

#region Public Methods for I2c Read and Writes
/// <summary>
/// I2C write and read for convertor. Replaced discretes of seting sendbyte and receivedbytes
/// </summary>
/// <param name="sendbytecount"></param>
/// <param name="sendbytes"></param>
/// <param name="receivebytecount"></param>
/// <returns></returns>
public bool I2cWriteRead(byte sendbytecount, byte[] sendbytes, int receivebytecount)
{
    SendByteCount = sendbytecount;
    SendBytes = sendbytes;
    ReceiveByteCount = receivebytecount;
    return I2cWriteRead();
}

/// <summary>
/// Same as the overload above, but also returns BytesReceived through receivedbytes, even when the
/// transfer fails.
/// </summary>
public bool I2CWriteRead(byte sendbytecount, byte[] sendbytes, int receivebytecount, out byte[] receivedbytes)
{
    SendByteCount = sendbytecount;
    SendBytes = sendbytes;
    ReceiveByteCount = receivebytecount;

    bool returnValue = I2cWriteRead();
    receivedbytes = BytesReceived;

    return returnValue;
}
/// <summary>
/// Byte Array to string for easy debugging
/// Function which converts byte array into a string.
/// Example - If byte[0]= 0x70 and byte[1] = 0x80 then 
///"70 80" will be returned in string format
/// </summary>
/// <param name="ba">ba - byte array</param>
/// <returns></returns>
public string ByteArrayToString(byte[] ba)
{
    // Each byte becomes two lowercase hex digits plus a space, the last one included, so {0x70,
    // 0x80} gives "70 80 "; the trace calls uppercase it.
    StringBuilder hex = new StringBuilder(ba.Length * 2);
    foreach (byte b in ba)
        hex.AppendFormat("{0:x2} ", b);
    return hex.ToString();
}



/// <summary>
/// Opens the port if it is closed and returns an empty string. On failure, including when Name was
/// never set, it returns the exception message instead of throwing.
/// </summary>
public string OpenPort()
{
    try
    {
        if (!serial.IsOpen)
        {
            serial.Open();
        }

        return "";
    }
    catch (Exception ex)
    {
        Trace.TraceError(ex.Message);
        return ex.Message;
    }
}

/// <summary>
/// Closes and disposes the current port; errors come back as their message rather than as an
/// exception.
/// </summary>
public string ClosePort()
{
    try
    {
        serial.Close();
        serial.Dispose();

        return "";
    }
    catch (Exception ex)
    {
        Trace.TraceError(ex.Message);
        return ex.Message;
    }
}

#endregion


/// <summary>
/// Both frequency methods always throw NotImplementedException.
/// </summary>
public bool SetFrequency(int frequency)
{
    throw new NotImplementedException("Not available on this equipment driver.");
}

public int GetFrequency()
{
    throw new NotImplementedException("Not available on this equipment driver.");
}
#endregion
}
}
