/*
 * Reads analog measurements and calibration coefficients from a converter over a serial-to-I2C
 * bridge and turns them into reporting values. ConnectI2C takes eight sample frames from the
 * device at Mcu. UpdateRawValues splits each frame into five channels and stores them into the
 * per-channel rawbytes arrays at slot raw. The Vin1Cal-style methods reduce each array to a
 * weighted average through CalculateMA. SDN_ReadConstants loads float coefficients from the device
 * at Eep, which ComputeReporting applies to the latest raw values; only UpdatedRaw resets the slot
 * counter between sampling passes.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using UARTI2C;
using Calibration;


namespace SDN
{
    /// <summary>
    /// NONE is 0 and TEMP is 5; SetPrm passes this integer value to the matching calibrate object.
    /// </summary>
    public enum Parameter { NONE, V_IN, V_OUT, I_IN, I_OUT, TEMP };
    public enum Status { ERR, OK, SET};

    public class Calibration
    {
        private string comport;
        /// <summary>
        /// One calibrate object per Parameter; the Parameter-based methods below pick one by
        /// switch, and ClearValues resets all five.
        /// </summary>
        private global::Calibration.calibrate V_IN = new global::Calibration.calibrate();
        private global::Calibration.calibrate V_OUT = new global::Calibration.calibrate();
        private global::Calibration.calibrate I_IN = new global::Calibration.calibrate();
        private global::Calibration.calibrate I_OUT = new global::Calibration.calibrate();
        private global::Calibration.calibrate TEMP = new global::Calibration.calibrate();

        /// <summary>
        /// I2C slave addresses: mcu for sample reads in ConnectI2C, eep for coefficient reads in
        /// SDN_ReadConstants. Both are cast to byte when used, so only the low 8 bits reach the
        /// bus.
        /// </summary>
        private int mcu;
        private int eep;

        /// <summary>
        /// Single bridge connection used by both ConnectI2C and SDN_ReadConstants; each sets its
        /// Name, opens it and closes it around its own transfers.
        /// </summary>
        private UARTI2c I2C = new UARTI2c();

        /// <summary>
        /// Decodes a frame of five 16-bit values in the order Vin, Iin, Vout, Iout, Temp and stores
        /// them at slot raw. A null frame or one shorter than 10 bytes throws, and so does raw
        /// already at 8; either way the method returns false, and in the last case the *_Raw fields
        /// have already been updated.
        /// </summary>
        public bool UpdateRawValues(byte[] rxbytes)
        {
            try
            {
                // Low byte first: bytes 0x34, 0x12 give (0x12 << 8) + 0x34 = 0x1234 = 4660.
                this.Vin_Raw = (rxbytes[1] << 8) + rxbytes[0];
                this.Iin_Raw = (rxbytes[3] << 8) + rxbytes[2];
                this.Vout_Raw = (rxbytes[5] << 8) + rxbytes[4];
                this.Iout_Raw = (rxbytes[7] << 8) + rxbytes[6];
                this.Temp_Raw = (rxbytes[9] << 8) + rxbytes[8];



                rawbytesVin[raw] = this.Vin_Raw;
                rawbytesIin[raw] = this.Iin_Raw;
                rawbytesVout[raw] = this.Vout_Raw;
                rawbytesIout[raw] = this.Iout_Raw;
                rawbytesTemp[raw] = this.Temp_Raw;
                // Advances the shared slot; nothing here wraps it, so the ninth call since
                // UpdatedRaw fails at the store above.
                raw++;
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
           
        }

        /// <summary>
        /// Applies the loaded coefficients to the most recent *_Raw values, not to the averages:
        /// Vin and Iout use D*x+E, Vout uses D*x with no offset, and Iin uses the cubic
        /// B*x^3+C*x^2+D*x+E. Temperature gets no reporting value. With VinD = 0.01, VinE = 0.5 and
        /// Vin_Raw = 1000, Vin_Rep is about 10.5.
        /// </summary>
        public bool ComputeReporting()
        {
            try
            {
                this.Vin_Rep = VinD * this.Vin_Raw + VinE;
                this.Vout_Rep = VoutD * this.Vout_Raw;
                this.Iin_Rep = IinB * Math.Pow(this.Iin_Raw, 3) + IinC * Math.Pow(this.Iin_Raw, 2) + IinD * this.Iin_Raw + IinE;
                this.Iout_Rep = IoutD * this.Iout_Raw + IoutE;
                return true;
            }
            catch(Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Resets the stored calibration data of all five channels; the raw sample arrays and the
        /// slot counter are left as they are.
        /// </summary>
        public void ClearValues()
        {
            V_IN.clearValues();
            V_OUT.clearValues();
            I_IN.clearValues();
            I_OUT.clearValues();
            TEMP.clearValues();
        }

        /// <summary>
        /// Forwards the parameter code to that channel's calibrate object and returns its result;
        /// NONE and unknown values return 99999 without touching any channel.
        /// </summary>
        public int SetPrm(Parameter p)
        {
            switch (p)
            {
                case Parameter.NONE: return 99999;
                case Parameter.V_IN: return V_IN.setPrm((int)p);
                case Parameter.V_OUT: return V_OUT.setPrm((int)p);
                case Parameter.I_IN: return I_IN.setPrm((int)p);
                case Parameter.I_OUT: return I_OUT.setPrm((int)p);
                case Parameter.TEMP: return TEMP.setPrm((int)p);
                default: return 99999;
            }
        }

        /// <summary>
        /// Passes one x, y pair with index cnt to the chosen channel's calibrate object; NONE and
        /// unknown values return 99999.
        /// </summary>
        public int SetValues(Parameter p, double x, double y, int cnt)
        {
            switch (p)
            {
                case Parameter.NONE: return 99999;
                case Parameter.V_IN: return V_IN.setValues(x, y, cnt);
                case Parameter.V_OUT: return V_OUT.setValues(x, y, cnt);
                case Parameter.I_IN: return I_IN.setValues(x, y, cnt);
                case Parameter.I_OUT: return I_OUT.setValues(x, y, cnt);
                case Parameter.TEMP: return TEMP.setValues(x, y, cnt);
                default: return 99999;
            }
        }
        #region CALCONSTANT
        /// <summary>
        /// Asks the chosen channel to compute its constants and returns its result; unlike the
        /// other dispatchers, NONE and unknown values return 0 here.
        /// </summary>
        public int CalcConstant(Parameter p)
        {
            switch(p)
            {
                case Parameter.NONE: return 0;
                case Parameter.V_IN: return V_IN.calcConstant();
                case Parameter.V_OUT: return V_OUT.calcConstant();
                case Parameter.I_IN: return I_IN.calcConstant();
                case Parameter.I_OUT: return I_OUT.calcConstant();
                case Parameter.TEMP: return TEMP.calcConstant();
                default: return 0;
            }
        }

        /// <summary>
        /// Returns constant i of the chosen channel as a float; NONE and unknown values return
        /// 99999.
        /// </summary>
        public float GetConstantValues(Parameter p, int i)
        {
            switch(p)
            {
                case Parameter.NONE: return 99999;
                case Parameter.V_IN: return V_IN.getConstantValues(i);
                case Parameter.V_OUT: return V_OUT.getConstantValues(i);
                case Parameter.I_IN: return I_IN.getConstantValues(i);
                case Parameter.I_OUT: return I_OUT.getConstantValues(i);
                case Parameter.TEMP: return TEMP.getConstantValues(i);
                default: return 99999;
            }
        }
        #endregion
        /// <summary>
        /// Next slot for UpdateRawValues in the rawbytes arrays; valid slots are 0 to 7, and only
        /// UpdatedRaw sets it back to 0.
        /// </summary>
        private int raw = 0;

        /// <summary>
        /// Eight samples per channel, one per UpdateRawValues call, in arrival order; the *Cal
        /// methods average them.
        /// </summary>
        public int[] rawbytesVin = new int[8];
        public int[] rawbytesIin = new int[8];
        public int[] rawbytesVout = new int[8];
        public int[] rawbytesIout = new int[8];
        public int[] rawbytesTemp = new int[8];
        #region MA_CALCULATION
        /// <summary>
        /// Weighted average with weights 1, 2, 3, ... by position, so later samples count more. For
        /// [10, 20] it gives (10*1 + 20*2) / (1 + 2) = 16.67; for eight samples the denominator is
        /// 36. An empty array gives 0 / 0.0, which is NaN. With 16-bit samples the int sum stays
        /// below 65535 * 36, well within range.
        /// </summary>
        public double CalculateMA(int[] arr)
        {
            int weightedsum = 0;
            int denominator = 0;
            int weight = 1;
            for (int i = 0; i < arr.Length; i++)
            {
                weightedsum += (arr[i] * weight);
                denominator += weight;
                weight++;
            }
            // Casting the denominator to double keeps the fraction; integer division would turn 50
            // / 3 into 16.
            return (weightedsum / (double)denominator);
        }
        #endregion
        /// <summary>
        /// Reads eight samples from the device at Mcu, 10 ms apart. It does not reset raw, so raw
        /// must be 0 on entry. A failed transfer or sample store ends the pass and returns false.
        /// </summary>
        public bool ConnectI2C()
        {
            try
            {
                // Setting Name builds a fresh SerialPort for Comport; the previous one was
                // disposed by ClosePort at the end of the last pass.
                I2C.Name = Comport;
                I2C.OpenPort();
                I2C.SlaveAddress = (byte)Mcu;
                for (int i = 0; i < 8; i++)
                {
                    // Writes the two-byte register address 0, 32 and asks for 16 bytes back;
                    // UpdateRawValues uses only the first 10.
                    byte[] _bytesToWrite = new byte[2] { 0, 32 };
                    byte[] bytesRx = new byte[255];

                    bool blnResult = I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 16, out bytesRx);
                    // A bridge failure or a rejected frame aborts the pass; samples already stored
                    // stay in the arrays, and raw stays advanced.
                    if (!blnResult || !UpdateRawValues(bytesRx)) throw new Exception("I2C read failed");
                    // 10 ms gap between consecutive samples.
                    System.Threading.Thread.Sleep(10);
                }
                // Only SampleIndex is reset here; raw, which UpdateRawValues uses, is not.
                SampleIndex = 0;
                I2C.ClosePort();
                return true;
            }
            catch(Exception e)
            {
                // The port is closed on failure as well as on success.
                I2C.ClosePort();
                return false;
            }

        }

        /// <summary>
        /// Rewinds the sample slot so the next ConnectI2C pass fills rawbytes from index 0; call it
        /// before every pass after the first.
        /// </summary>
        public void UpdatedRaw()
        {
            raw = 0;
        }

        /// <summary>
        /// Copies the eight Vin samples and returns their weighted average from CalculateMA; eight
        /// samples all equal to 1000 give 1000. The catch rethrows unchanged, so any exception
        /// reaches the caller as it was.
        /// </summary>
        public double Vin1Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesVin[0];
                samples[1] = this.rawbytesVin[1];
                samples[2] = this.rawbytesVin[2];
                samples[3] = this.rawbytesVin[3];
                samples[4] = this.rawbytesVin[4];
                samples[5] = this.rawbytesVin[5];
                samples[6] = this.rawbytesVin[6];
                samples[7] = this.rawbytesVin[7];
                return this.CalculateMA(samples);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Reads the same rawbytesVin samples as Vin1Cal, so both return the same value for one
        /// pass.
        /// </summary>
        public double Vin2Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesVin[0];
                samples[1] = this.rawbytesVin[1];
                samples[2] = this.rawbytesVin[2];
                samples[3] = this.rawbytesVin[3];
                samples[4] = this.rawbytesVin[4];
                samples[5] = this.rawbytesVin[5];
                samples[6] = this.rawbytesVin[6];
                samples[7] = this.rawbytesVin[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Weighted average of the eight rawbytesIin samples; Iin2Cal, Iin3Cal and Iin4Cal read the
        /// same array and return the same value for one pass.
        /// </summary>
        public double Iin1Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesIin[0];
                samples[1] = this.rawbytesIin[1];
                samples[2] = this.rawbytesIin[2];
                samples[3] = this.rawbytesIin[3];
                samples[4] = this.rawbytesIin[4];
                samples[5] = this.rawbytesIin[5];
                samples[6] = this.rawbytesIin[6];
                samples[7] = this.rawbytesIin[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        public double Iin2Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesIin[0];
                samples[1] = this.rawbytesIin[1];
                samples[2] = this.rawbytesIin[2];
                samples[3] = this.rawbytesIin[3];
                samples[4] = this.rawbytesIin[4];
                samples[5] = this.rawbytesIin[5];
                samples[6] = this.rawbytesIin[6];
                samples[7] = this.rawbytesIin[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        public double Iin3Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesIin[0];
                samples[1] = this.rawbytesIin[1];
                samples[2] = this.rawbytesIin[2];
                samples[3] = this.rawbytesIin[3];
                samples[4] = this.rawbytesIin[4];
                samples[5] = this.rawbytesIin[5];
                samples[6] = this.rawbytesIin[6];
                samples[7] = this.rawbytesIin[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        public double Iin4Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesIin[0];
                samples[1] = this.rawbytesIin[1];
                samples[2] = this.rawbytesIin[2];
                samples[3] = this.rawbytesIin[3];
                samples[4] = this.rawbytesIin[4];
                samples[5] = this.rawbytesIin[5];
                samples[6] = this.rawbytesIin[6];
                samples[7] = this.rawbytesIin[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Weighted average of the eight rawbytesIout samples; Iout2Cal reads the same array.
        /// </summary>
        public double Iout1Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesIout[0];
                samples[1] = this.rawbytesIout[1];
                samples[2] = this.rawbytesIout[2];
                samples[3] = this.rawbytesIout[3];
                samples[4] = this.rawbytesIout[4];
                samples[5] = this.rawbytesIout[5];
                samples[6] = this.rawbytesIout[6];
                samples[7] = this.rawbytesIout[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        public double Iout2Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesIout[0];
                samples[1] = this.rawbytesIout[1];
                samples[2] = this.rawbytesIout[2];
                samples[3] = this.rawbytesIout[3];
                samples[4] = this.rawbytesIout[4];
                samples[5] = this.rawbytesIout[5];
                samples[6] = this.rawbytesIout[6];
                samples[7] = this.rawbytesIout[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Weighted average of the eight rawbytesVout samples.
        /// </summary>
        public double Vout1Cal()
        {
            try
            {
                int[] samples = new int[8];
                samples[0] = this.rawbytesVout[0];
                samples[1] = this.rawbytesVout[1];
                samples[2] = this.rawbytesVout[2];
                samples[3] = this.rawbytesVout[3];
                samples[4] = this.rawbytesVout[4];
                samples[5] = this.rawbytesVout[5];
                samples[6] = this.rawbytesVout[6];
                samples[7] = this.rawbytesVout[7];
                return this.CalculateMA(samples);
            }
            catch(Exception ex)
            {
                throw;
            }
        }


        /// <summary>
        /// COM port name handed to the bridge before each pass; SDN_ReadConstants reads the backing
        /// field directly, which holds the same value.
        /// </summary>
        public string Comport
        {
            get
            {
                return this.comport;
            }
            set
            {
                this.comport = value;
            }
        }

        public int Mcu
        {
            get
            {
                return this.mcu;
            }
            set
            {
                this.mcu = value;
            }
        }

        public int Eep
        {
            get
            {
                return this.eep;
            }
            set
            {
                this.eep = value;
            }
        }


        /// <summary>
        /// Reads coefficients as 4-byte floats from the device at Eep, not Mcu, each from a
        /// two-byte address 0, n. Only VinD, VinE, VoutD, IinB to IinE, IoutD and IoutE are loaded;
        /// the other coefficient fields stay 0. Each read is followed by a 100 ms pause. A failed
        /// read makes this return false.
        /// </summary>
        public bool SDN_ReadConstants()
        {
          
            // The port is opened outside the try. OpenPort reports failure by returning a message
            // rather than throwing, and that result is not checked here, so a failed open shows up
            // as every read below returning false.
            I2C.Name = comport;
            I2C.OpenPort();
          
            I2C.SlaveAddress = (byte)Eep;

            try
            {

                byte[] _bytesToWrite;
                bool blnResult = true;
                byte[] bytesRx;

                // Each coefficient is four bytes at the two-byte address 0, n; IinB to IinE sit at
                // consecutive offsets 164, 168, 172 and 176.
                _bytesToWrite = new byte[2] { 0, 108 };
                bytesRx = new byte[255];

                // The &= records a failure but still performs every later read. A read that fails
                // before any byte arrives leaves zeros in the buffer, so that coefficient becomes
                // 0.0f.
                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                // BitConverter decodes in the machine's byte order, which is little-endian on
                // usual Windows hardware.
                this.VinD = BitConverter.ToSingle(bytesRx, 0);
                // 100 ms pause after each read before the next transfer.
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 112 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.VinE = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 140 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.VoutD = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 164 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.IinB = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 168 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.IinC = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 172 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.IinD = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 176 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.IinE = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 204 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.IoutD = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                _bytesToWrite = new byte[2] { 0, 208 };
                bytesRx = new byte[255];

                blnResult &= I2C.I2CWriteRead((byte)_bytesToWrite.Length, _bytesToWrite, 4, out bytesRx);
                this.IoutE = BitConverter.ToSingle(bytesRx, 0);
                System.Threading.Thread.Sleep(100);

                // The port is closed only after all nine reads, and the result is the AND of all
                // of them.
                I2C.ClosePort();

                return blnResult;
            }
            catch (Exception e)
            {
                I2C.ClosePort();
                return false;
            }

        }
       
        /// <summary>
        /// Returns null; callers must handle a null array.
        /// </summary>
        public string[] SaveReading()
        {
            string[] results = null;
            return results;
        }

        // convert raw values
        public int Vin_Raw = 0;
        public int Iin_Raw = 0;
        public int Vout_Raw = 0;
        public int Iout_Raw = 0;
        public int Temp_Raw = 0;

        public int SampleIndex = 0;

        // convert to reporting values
        public double Vin_Rep = 0;
        public double Iin_Rep = 0;
        public double Vout_Rep = 0;
        public double Iout_Rep = 0;

        // variables to read constants from MCU
        public float VinA = 0;
        public float VinB = 0;
        public float VinC = 0;
        public float VinD = 0;
        public float VinE = 0;

        public float VoutA = 0;
        public float VoutB = 0;
        public float VoutC = 0;
        public float VoutD = 0;
        public float VoutE = 0;

        public float IinA = 0;
        public float IinB = 0;
        public float IinC = 0;
        public float IinD = 0;
        public float IinE = 0;

        public float IoutA = 0;
        public float IoutB = 0;
        public float IoutC = 0;
        public float IoutD = 0;
        public float IoutE = 0;

        /// <summary>
        /// Static, so these arrays are shared by every Calibration instance.
        /// </summary>
        public static double[] Vin_actual = new double[2];
        public static double[] Vin_raw = new double[2];
        public static double[] Vin_const = new double[2];

        public static double[] Iout_actual = new double[2];
        public static double[] Iout_raw = new double[2];
        public static double[] Iout_const = new double[5];

        public static double[] Iin_actual = new double[4];
        public static double[] Iin_raw = new double[4];
        public static double[] Iin_const = new double[5];

        public static double[] Vout_actual = new double[1];
        public static double[] Vout_raw = new double[1];
        public static double[] Vout_const = new double[5];
    }
}
