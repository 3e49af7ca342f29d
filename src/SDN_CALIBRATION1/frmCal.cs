/*
 * Drives a WinForms calibration session against a device reached over a serial port through the
 * `sdn` calibration object and a UART-to-I2C bridge. The operator first confirms a COM port and
 * two addresses with OK, which pushes them into `sdn`. The operator then captures points in a
 * fixed order: Vin with two points, Iin with four, Vout with one and Iout with two. Each capture
 * pairs a raw reading from `sdn` with a typed actual value in the static `SDN.Calibration` arrays
 * and unlocks the next point or the fit step. Each fit hands the points to `sdn` and copies five
 * constants into fields that `updateMainForm` displays. Other buttons read back stored constants,
 * take live readings over the bridge, and write a log built from the form's text boxes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.IO.Ports;
using System.Threading;
using torviria.Calibration; 

namespace SDN_CALIBRATION1
{
    public partial class frmCal : Form
    {
        /// <summary>
        /// The one calibration object every handler shares. `btnOK_Click` gives it the port and
        /// addresses, point captures read raw values through it, and each fit loads points into it
        /// and reads constants back.
        /// </summary>
        private SDN.Calibration sdn = new SDN.Calibration();
        /// <summary>
        /// Bridge used only by the live-reading path. `SDN_UpdateReporting` opens it on `comport`,
        /// addresses it at `mcu` and closes it around each read.
        /// </summary>
        private UARTI2C.UARTI2c I2C = new UARTI2C.UARTI2c();
        /// <summary>
        /// Copied from the port list when OK succeeds. It is read later when the live-reading path
        /// names the bridge port.
        /// </summary>
        private string comport;
        /// <summary>
        /// Both addresses are parsed from the text boxes on OK, and zero in both counts as not set.
        /// `mcu` is cast to byte when used as the bridge slave address, which keeps only the low 8
        /// bits: 300 becomes 44.
        /// </summary>
        private int mcu;
        private int eep;
        private int condNum = 1;
        private int rdbk;
        private int saveIndex;
        /// <summary>
        /// Set by the Yes/No prompts after a point is accepted: true on Yes, false on No. The Vin,
        /// Iin and Iout steps all write `prmtr2`, so it holds whichever prompt answered last.
        /// </summary>
        private bool prmtr2;
        private bool prmtr3;
        private bool prmtr4;

        /// <summary>
        /// Five constants per quantity. A holds the constant at index 4 from
        /// `sdn.GetConstantValues` and E the one at index 0, filled by the matching `getConstant*`
        /// method.
        /// </summary>
        private float vin_constantA, vin_constantB, vin_constantC, vin_constantD, vin_constantE;
        private float iin_constantA, iin_constantB, iin_constantC, iin_constantD, iin_constantE;
        private float vout_constantA, vout_constantB, vout_constantC, vout_constantD, vout_constantE;
        private float iout_constantA, iout_constantB, iout_constantC, iout_constantD, iout_constantE;

        /// <summary>
        /// Set from `sdn`'s reporting values only after a successful live read, then shown by
        /// `updatePanel`.
        /// </summary>
        private double Vin_Read, Iin_Read, Vout_Read, Iout_Read;
        private double Vin_Actual, Iin_Actual, Vout_Actual, Iout_Actual;
        private double Vin_PER_ERROR, Iin_PER_ERROR, Vout_PER_ERROR, Iout_PER_ERROR;

        // The accuracy log (8 conditions of 17 lines), one condition's lines, and the calibration log.
        private string[] saveMessage = new string[136];
        private string[] shortMessage = new string[17];
        /// <summary>
        /// Sized to the 47 lines `saveReading` builds (10 Vin, 14 Iin, 8 Vout, 10 Iout, 5 live). A
        /// longer list would overflow its copy loop.
        /// </summary>
        private string[] longMessage = new string[47];

        public frmCal()
        {
            InitializeComponent();
            // The port list is filled once here. Ports attached after the form opens do not appear
            // until the form is created again.
            cmbPort.Items.AddRange(SerialPort.GetPortNames());
        }

        /// <summary>
        /// Adds no timestamp itself; callers that want one put it in the message.
        /// </summary>
        private void TraceLogs(string message)
        {
            lstTrace.Items.Add(message);
        }

        private void btnCal_Click(object sender, EventArgs e)
        {
            // Switches to the calibration panel by hiding the main and accuracy panels.
            pnlMain.Hide();
            pnlAcc.Hide();
            pnlCal.Show();
        }

        /// <summary>
        /// The button's text is its mode. As OK it probes the port, parses both addresses, locks
        /// the inputs and unlocks the work buttons; as Cancel it undoes the locking.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            
            // Passes if either box has any text. Both boxes are still parsed below, so one empty
            // box ends in the parse-failure branch.
            if(eepText.Text != "" ||
               mcutext.Text != "")
            {
                if (btnOK.Text == "OK") 
                {
                    try
                    {
                        // Opening and closing the port checks that it exists and can be opened. If
                        // no port is selected, `SelectedItem` is null and the `ToString` call
                        // throws, which the catch below traces.
                        var serialComport = new SerialPort(cmbPort.SelectedItem.ToString()); 
                        serialComport.Open();                                                
                        serialComport.Close();                                               
                        serialComport = null;                                                
                        TraceLogs("COM port found");
                    }
                    catch (Exception ex)
                    {
                        // Traced with the time, and the form stays in OK mode.
                        TraceLogs($"{DateTime.Now.ToLongTimeString()} {ex.Message}");
                        // A failed probe leaves the form as it was, so another port can be chosen.
                        return;


                    }
                    if (!string.IsNullOrWhiteSpace(mcutext.Text) || !string.IsNullOrWhiteSpace(eepText.Text))
                    {


                        try
                        {
                            // Both boxes must parse as int. An empty box throws here, the later
                            // address settings are skipped and the addresses are cleared.
                            mcu = Convert.ToInt32(mcutext.Text);
                            eep = Convert.ToInt32(eepText.Text);


                            
                            eepText.Enabled = false;
                            mcutext.Enabled = false;
                            // The port and addresses reach `sdn` here, before any calibration
                            // handler calls `sdn.ConnectI2C`.
                            comport = cmbPort.SelectedItem.ToString();
                            sdn.Comport = comport;
                            sdn.Mcu = mcu;
                            sdn.Eep = eep;
                            radioButton1.Enabled = false;
                            radioButton2.Enabled = false;
                            btnAccuracy.Enabled = true;
                            btnCal.Enabled = true;
                            // From now on a click takes the Cancel branch below.
                            btnOK.Text = "Cancel";




                        }
                        catch (Exception ex)
                        {

                            // With this overload the exception message becomes the dialog caption
                            // and the fixed text the body.
                            MessageBox.Show("Slave Addresses must be an Integer type", ex.Message);
                            eepText.Clear();
                            mcutext.Clear();
                            // Zeroing both makes the check below fail, so the groups stay disabled
                            // and a second "Invalid" message follows the first.
                            mcu = 0;
                            eep = 0;
                        }

                        // The groups unlock if either address is nonzero.
                        if (mcu != 0 || eep != 0)
                        {

                            groupBox1.Enabled = true;
                            groupBox2.Enabled = true;
                            groupBox3.Enabled = true;



                        }
                        else
                        {
                            // Also reached when both boxes parse as 0. The inputs are then locked
                            // and the button reads Cancel, yet the groups stay disabled until
                            // Cancel and a new OK.
                            MessageBox.Show("Invalid Primary/Secondary Address");
                        }



                    }
                    else
                    {
                        MessageBox.Show("Invalid Primary/Secondary Address");
                    }
                }
                else
                {

                    // Unlocks the inputs and locks the work buttons again. `sdn` and the address
                    // fields keep their last values until the next successful OK.
                    eepText.Enabled = true;
                    mcutext.Enabled = true;
                    radioButton1.Enabled = true;
                    radioButton2.Enabled = true;
                    btnOK.Text = "OK";
                    btnCal.Enabled = false;
                    btnAccuracy.Enabled = false;
                    groupBox1.Enabled = false;
                    groupBox2.Enabled = false;
                    groupBox3.Enabled = false;
                    


                }

            }
            else
            {
                // Both boxes are empty, so nothing is probed or parsed.
                MessageBox.Show("Invalid Primary/Secondary Address"); 
            }

        }

        /// <summary>
        /// Takes a point's actual value from its box; an empty or non-numeric box is refused.
        /// </summary>
        private bool ReadActual(TextBox box, out double actual)
        {
            // On failure `TryParse` sets `actual` to 0. Callers pass an array slot as the out
            // target, so that slot becomes 0 before the message shows. Parsing follows the current
            // culture.
            if (double.TryParse(box.Text, out actual))
                return true;
            MessageBox.Show("Input actual values");
            return false;
        }

        private void btnVinpt1_Click(object sender, EventArgs e)
        {
            // The raw value is read and stored even when the connection fails. The actual value
            // and the follow-up prompts run only when res is true and the actual value parses.
            bool res = sdn.ConnectI2C();
            // Slot 0 is Vin's first point; `getConsVin` later pairs slots 0 and 1.
            SDN.Calibration.Vin_raw[0] = sdn.Vin1Cal();
            sdn.UpdatedRaw();

            // If `res` is false, `ReadActual` is skipped by short-circuit, so no message shows and
            // `Vin_actual[0]` keeps its old value.
            if (res && ReadActual(VinCal1, out SDN.Calibration.Vin_actual[0]))
            {


                DialogResult dlgresult;
                dlgresult = MessageBox.Show("Raw and Actual values are acceptable " +
                    "\nSet 2nd Parameter for Calibration", "Vin Calibration",MessageBoxButtons.OK);
                
                if(dlgresult == DialogResult.OK)
                {
                    // Asks repeatedly until the operator answers Yes. Each No clears the flag,
                    // keeps the second point locked and asks again. Any result other than Yes or
                    // No also leaves the loop.
                    do
                    {
                        dlgresult = MessageBox.Show("2nd Parameter set for Calibration?", "Vin Calibration",MessageBoxButtons.YesNo);
                        if (dlgresult == DialogResult.Yes)
                        {
                            prmtr2 = true;
                            // Unlocks the second point and locks the first, so slot 0 cannot be
                            // captured again from here.
                            pt2Vin.Enabled = true;
                            pt1Vin.Enabled = false;
                            break;
                        }
                        else if (dlgresult == DialogResult.No)
                        {
                            prmtr2 = false;
                            pt2Vin.Enabled = false;
                            MessageBox.Show("Second Parameter was not set");
                        }
                        else
                        {
                            break;
                        }
                        
                    } while (true);
                    
                   

                }

            }




        }

        private void btnVinpt2_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Vin's second point goes to slot 1.
            SDN.Calibration.Vin_raw[1] = sdn.Vin2Cal();
            sdn.UpdatedRaw();

            if (res && ReadActual(VinCal2, out SDN.Calibration.Vin_actual[1]))
            {

                MessageBox.Show("Raw and Actual values are acceptable " +
                    "\n Get Constant Values", "Vin Calibration", MessageBoxButtons.OK);
                // The fit button is enabled only after both Vin points hold an accepted actual
                // value.
                getConsVin.Enabled = true;
                pt2Vin.Enabled = false;
            }


        }

        private void getConsVin_Click(object sender, EventArgs e)
        {


            // Checks only that the boxes are non-empty. The values fitted are those parsed at
            // capture time, so editing a box afterwards does not change them.
            if (!string.IsNullOrWhiteSpace(VinCal1.Text) && !string.IsNullOrWhiteSpace(VinCal2.Text))
            {
                // Arguments go actuals first, then raws, matching `getConstantVin(meas1, meas2,
                // raw1, raw2)`.
                getConstantVin(SDN.Calibration.Vin_actual[0],
                           SDN.Calibration.Vin_actual[1],
                           SDN.Calibration.Vin_raw[0],
                           SDN.Calibration.Vin_raw[1]);

                // Locks Vin and opens Iin, which moves the session to the next quantity.
                groupVin.Enabled = false;
                groupIin.Enabled = true;

                MessageBox.Show("Proceed Iin Calibration");
            }
            else
            {
                MessageBox.Show("Input actual values");
            }
           
        }




        public void getConstantVin(double meas1, double meas2, double raw1, double raw2)
        {
            try
            {
                // Only the Vin fit clears `sdn`'s values. Vin is the first quantity in the
                // sequence, so this runs before any other points are loaded.
                sdn.ClearValues();
                sdn.SetPrm(SDN.Parameter.V_IN);
                // `SetValues` takes the raw value, then the actual value, then the point number
                // counted from 1.
                sdn.SetValues(SDN.Parameter.V_IN, raw1, meas1, 1);
                sdn.SetValues(SDN.Parameter.V_IN, raw2, meas2, 2);


                sdn.CalcConstant(SDN.Parameter.V_IN);

                // Constants are taken from index 4 down to 0, so A is index 4 and E is index 0,
                // the same mapping used by every fit.
                vin_constantA = sdn.GetConstantValues(SDN.Parameter.V_IN, 4);
                vin_constantB = sdn.GetConstantValues(SDN.Parameter.V_IN, 3);
                vin_constantC = sdn.GetConstantValues(SDN.Parameter.V_IN, 2);
                vin_constantD = sdn.GetConstantValues(SDN.Parameter.V_IN, 1);
                vin_constantE = sdn.GetConstantValues(SDN.Parameter.V_IN, 0);

            }
            catch (Exception)
            {

                // Any failure passes to the caller unchanged; `getConsVin_Click` has no handler
                // around the call.
                throw;
            }
        }




        private void btnIinpt1_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Iin's first of four points goes to slot 0; the later buttons fill slots 1 to 3.
            SDN.Calibration.Iin_raw[0] = sdn.Iin1Cal();
            sdn.UpdatedRaw();

       
            if (res && ReadActual(IinCal1, out SDN.Calibration.Iin_actual[0]))
            {

                DialogResult dlgresult;
                dlgresult = MessageBox.Show("Raw and Actual values are acceptable " +
                    "\nSet the 2nd Parameter for Calibration", "Iin Calibration",MessageBoxButtons.OK);

                if (dlgresult == DialogResult.OK)
                {
                    do
                    {
                        dlgresult = MessageBox.Show("2nd Parameter for Calibration?", "Iin Calibration",MessageBoxButtons.YesNo);
                        if (dlgresult == DialogResult.Yes)
                        {
                            prmtr2 = true;
                            pt2Iin.Enabled = true;
                            pt1Iin.Enabled = false;
                            // Unlike Vin, each Iin step also enables the next point's button
                            // directly, along with its panel.
                            btnIinpt2.Enabled = true;
                            break;
                        }
                        else if (dlgresult == DialogResult.No)
                        {
                            prmtr2 = false;
                            pt2Iin.Enabled = false;
                            MessageBox.Show("Second Parameter was not set");
                        }
                        else
                        {
                            break;
                        }
                       
                    } while (true);
                    
                   

                }


            }
        }

        private void btnIinpt2_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Second Iin point, slot 1. Accepting it leads to the prompt for the third point.
            SDN.Calibration.Iin_raw[1] = sdn.Iin2Cal();
            sdn.UpdatedRaw();

       
            if (res && ReadActual(IinCal2, out SDN.Calibration.Iin_actual[1]))
            {

                DialogResult dlgresult;
                dlgresult = MessageBox.Show("Raw and Actual values are acceptable", "Iin Calibration",MessageBoxButtons.OK);

                if (dlgresult == DialogResult.OK)
                {
                    do
                    {
                        // Each Iin prompt only moves one point ahead. A No repeats the question,
                        // and the next point's button stays disabled.
                        dlgresult = MessageBox.Show("Set the 3rd Parameter for Calibration", "Iin Calibration",MessageBoxButtons.YesNo);
                        if (dlgresult == DialogResult.Yes)
                        {
                            prmtr3 = true;
                            pt3Iin.Enabled = true;
                            pt2Iin.Enabled = false;
                            btnIinpt3.Enabled = true;
                            break;
                        }
                        else if (dlgresult == DialogResult.No)
                        {
                            prmtr3 = false;
                            pt3Iin.Enabled = false;
                            MessageBox.Show("Third Parameter was not set");
                        }
                        else
                        {
                            break;
                        }
                        
                    } while (true);
                    
                   

                }

            }

        }

        private void btnIinpt3_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Third Iin point, slot 2. Accepting it leads to the prompt for the fourth point.
            SDN.Calibration.Iin_raw[2] = sdn.Iin3Cal();
            sdn.UpdatedRaw();
       
            if (res && ReadActual(IinCal3, out SDN.Calibration.Iin_actual[2]))
            {

                DialogResult dlgresult;
                dlgresult = MessageBox.Show("Raw and Actual values are acceptable", "Iin Calibration",MessageBoxButtons.OK);

                if (dlgresult == DialogResult.OK)
                {
                    do
                    {
                        dlgresult = MessageBox.Show("Set the 4th Parameter for Calibration", "Iin Calibration",MessageBoxButtons.YesNo);
                        if (dlgresult == DialogResult.Yes)
                        {
                            prmtr4 = true;
                            pt4Iin.Enabled = true;
                            pt3Iin.Enabled = false;
                            btnIinpt4.Enabled = true;
                            break;
                        }
                        else if (dlgresult == DialogResult.No)
                        {
                            prmtr4 = false;
                            pt4Iin.Enabled = false;
                            MessageBox.Show("Fourth Parameter was not set");
                        }
                        else
                        {
                            break;
                        }
                        
                    } while (true);
                    
                   

                }
            }
        }

        private void btnIinpt4_Click(object sender, EventArgs e)
        {

            bool res = sdn.ConnectI2C();
            // Fourth and last Iin point, slot 3. Accepting it enables the Iin fit.
            SDN.Calibration.Iin_raw[3] = sdn.Iin4Cal();
            sdn.UpdatedRaw();

            if (res && ReadActual(IinCal4, out SDN.Calibration.Iin_actual[3]))
            {

                MessageBox.Show("Raw and Actual values are acceptable " +
                    "\n Get Constant Values", "Iin Calibration", MessageBoxButtons.OK);
                getConsIin.Enabled = true;
                pt4Iin.Enabled = false;
            }


        }

        private void getConsIin_Click(object sender, EventArgs e)
        {
            try
            {
                // All four actual boxes must be non-empty. As with Vin, the values used are those
                // already parsed into `Iin_actual` at capture time.
                if (!string.IsNullOrWhiteSpace(IinCal1.Text) &&
                !string.IsNullOrWhiteSpace(IinCal2.Text) &&
                !string.IsNullOrWhiteSpace(IinCal3.Text) &&
                !string.IsNullOrWhiteSpace(IinCal4.Text))
                {
                    getConstantIin(SDN.Calibration.Iin_actual[0],
                    SDN.Calibration.Iin_actual[1],
                    SDN.Calibration.Iin_actual[2],
                    SDN.Calibration.Iin_actual[3],
                    SDN.Calibration.Iin_raw[0],
                    SDN.Calibration.Iin_raw[1],
                    SDN.Calibration.Iin_raw[2],
                    SDN.Calibration.Iin_raw[3]);

                    // Locks Iin and opens Vout, the third quantity.
                    groupIin.Enabled = false;
                    groupVout.Enabled = true;


                    MessageBox.Show("Proceed Vout Calibration");
                }
                else
                {
                    MessageBox.Show("Input actual values");
                }
            }
            catch (Exception)
            {

                throw;
            }


           
        }

        /// <summary>
        /// Four points are loaded as 1 to 4 and then fitted. The result codes from SetPrm and
        /// CalcConstant are not checked.
        /// </summary>
        public void getConstantIin(double meas1, double meas2, double meas3, double meas4, double raw1, double raw2, double raw3, double raw4)
        {
            sdn.SetPrm(SDN.Parameter.I_IN);
            sdn.SetValues(SDN.Parameter.I_IN, raw1, meas1, 1);
            sdn.SetValues(SDN.Parameter.I_IN, raw2, meas2, 2);
            sdn.SetValues(SDN.Parameter.I_IN, raw3, meas3, 3);
            sdn.SetValues(SDN.Parameter.I_IN, raw4, meas4, 4);
            sdn.CalcConstant(SDN.Parameter.I_IN);

            // Same index mapping as Vin: A from index 4 through E from index 0.
            iin_constantA = sdn.GetConstantValues(SDN.Parameter.I_IN, 4);
            iin_constantB = sdn.GetConstantValues(SDN.Parameter.I_IN, 3);
            iin_constantC = sdn.GetConstantValues(SDN.Parameter.I_IN, 2);
            iin_constantD = sdn.GetConstantValues(SDN.Parameter.I_IN, 1);
            iin_constantE = sdn.GetConstantValues(SDN.Parameter.I_IN, 0);
        }

        private void btnVoutpt1_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Vout uses one point, slot 0.
            SDN.Calibration.Vout_raw[0] = sdn.Vout1Cal();
            sdn.UpdatedRaw();

            if (res && ReadActual(VoutCal1, out SDN.Calibration.Vout_actual[0]))
            {

                MessageBox.Show("Raw and Actual values are acceptable " +
                    "\n Get Constant Values", "Vout Calibration", MessageBoxButtons.OK);
                getConsVout.Enabled = true;
                // The capture button itself is disabled here, so a second Vout capture needs the
                // group reopened.
                btnVoutpt1.Enabled = false;
            }
        }

        private void getConsVout_Click(object sender, EventArgs e)
        {
            try
            {
                // Only the single Vout actual box is checked.
                if (!string.IsNullOrWhiteSpace(VoutCal1.Text))
                {
                    getConstantVout(SDN.Calibration.Vout_actual[0],
                        SDN.Calibration.Vout_raw[0]);

                    // Locks Vout and opens Iout, the last quantity.
                    groupVout.Enabled = false;
                    groupIout.Enabled = true;

                    MessageBox.Show("Proceed Iout Calibration");
                }
                else
                {
                    MessageBox.Show("Input actual values");
                }
               
            }
            catch (Exception)
            {

                throw;
            }
           
        }

        /// <summary>
        /// Fits Vout from the one point in slot 0, then reads the five constants with the same
        /// index mapping.
        /// </summary>
        public void getConstantVout(double meas1, double raw1)
        {
            sdn.SetPrm(SDN.Parameter.V_OUT);
            sdn.SetValues(SDN.Parameter.V_OUT, raw1, meas1, 1);
            sdn.CalcConstant(SDN.Parameter.V_OUT);

            vout_constantA = sdn.GetConstantValues(SDN.Parameter.V_OUT, 4);
            vout_constantB = sdn.GetConstantValues(SDN.Parameter.V_OUT, 3);
            vout_constantC = sdn.GetConstantValues(SDN.Parameter.V_OUT, 2);
            vout_constantD = sdn.GetConstantValues(SDN.Parameter.V_OUT, 1);
            vout_constantE = sdn.GetConstantValues(SDN.Parameter.V_OUT, 0);
        }

        /// <summary>
        /// Shared key filter for the actual-value boxes. It lets through digits, control keys such
        /// as Backspace, and at most one '.'. A minus sign is refused, so negative values cannot be
        /// typed. Ctrl+V arrives as a control character and passes, so pasted text is not filtered
        /// here and `ReadActual` remains the final check.
        /// </summary>
        private void calBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(!char.IsControl(e.KeyChar)
                   &&!char.IsDigit(e.KeyChar)
                   && e.KeyChar!='.')
            {
                e.Handled = true;
                MessageBox.Show("Enter valid Numerical values only");
            }

            // The first check lets '.' through, so only this check can refuse it. A key therefore
            // triggers at most one message.
            if (e.KeyChar == '.'
                && (sender as TextBox).Text.IndexOf('.') > -1)
            {
                // Allow only one decimal point
                e.Handled = true;
                MessageBox.Show("Enter valid Numerical values only");
            }
        }

        private void btnIoutpt1_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Iout's first of two points goes to slot 0.
            SDN.Calibration.Iout_raw[0] = sdn.Iout1Cal();
            sdn.UpdatedRaw();

            if (res && ReadActual(IoutCal1, out SDN.Calibration.Iout_actual[0]))
            {

                DialogResult dlgresult;
                dlgresult = MessageBox.Show("Raw and Actual values are acceptable",
                    "Iout Calibration",MessageBoxButtons.OK);

                if (dlgresult == DialogResult.OK)
                {
                    do
                    {
                        dlgresult = MessageBox.Show("Set the 2nd Parameter for Calibration",
                         "Iout Calibration", MessageBoxButtons.YesNo);
                        if (dlgresult == DialogResult.Yes)
                        {
                            prmtr2 = true;
                            pt2Iout.Enabled = true;
                            pt1Iout.Enabled = false;
                            // Accepting the first Iout point unlocks both the second point's panel
                            // and its button.
                            btnIoutpt2.Enabled = true;
                            break;
                        }
                        else if (dlgresult == DialogResult.No)
                        {
                            prmtr2 = false;
                            pt2Iout.Enabled = false;
                            MessageBox.Show("Second Parameter was not set");
                        }
                        else
                        {
                            break;
                        }

                    } while (true);



                }
            }
        }

        private void btnIoutpt2_Click(object sender, EventArgs e)
        {
            bool res = sdn.ConnectI2C();
            // Second Iout point, slot 1. Accepting it enables the last fit.
            SDN.Calibration.Iout_raw[1] = sdn.Iout2Cal();
            sdn.UpdatedRaw();

            if (res && ReadActual(IoutCal2, out SDN.Calibration.Iout_actual[1]))
            {

                MessageBox.Show("Raw and Actual values are acceptable " +
                    "\n Get Constant Values", "Iout Calibration", MessageBoxButtons.OK);
                getConsIout.Enabled = true;
                pt2Iout.Enabled = false;
            }




        }

        private void getConsIout_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(IoutCal1.Text) &&
                !string.IsNullOrWhiteSpace(IoutCal2.Text))
                {
                    getConstantIout(SDN.Calibration.Iout_actual[0],
                    SDN.Calibration.Iout_actual[1],
                    SDN.Calibration.Iout_raw[0],
                    SDN.Calibration.Iout_raw[1]);

                    // After the last fit, every captured point and all twenty constants are copied
                    // to the main panel, and the view returns there.
                    updateMainForm();

                    pnlCal.Hide();
                    pnlMain.Show();
                }
                else
                {
                    MessageBox.Show("Input actual values");
                }
            }
            catch (Exception)
            {

                throw;
            }
            
        }

        /// <summary>
        /// Two points, loaded as 1 and 2, then the same five-constant read as the other fits.
        /// </summary>
        public void getConstantIout(double meas1, double meas2, double raw1, double raw2)
        {
            sdn.SetPrm(SDN.Parameter.I_OUT);
            sdn.SetValues(SDN.Parameter.I_OUT, raw1, meas1, 1);
            sdn.SetValues(SDN.Parameter.I_OUT, raw2, meas2, 2);
            sdn.CalcConstant(SDN.Parameter.I_OUT);

            iout_constantA = sdn.GetConstantValues(SDN.Parameter.I_OUT, 4);
            iout_constantB = sdn.GetConstantValues(SDN.Parameter.I_OUT, 3);
            iout_constantC = sdn.GetConstantValues(SDN.Parameter.I_OUT, 2);
            iout_constantD = sdn.GetConstantValues(SDN.Parameter.I_OUT, 1);
            iout_constantE = sdn.GetConstantValues(SDN.Parameter.I_OUT, 0);
        }
        /// <summary>
        /// Copies the static point arrays and the twenty constant fields into the main panel's
        /// boxes. Formatting follows the current culture. Any exception is traced instead of
        /// thrown.
        /// </summary>
        private void updateMainForm()
        {
            try
            {
                // Vin has two points, Iin four, Vout one and Iout two, matching the slots the
                // capture handlers fill.
                Vin1.Text = Convert.ToString(SDN.Calibration.Vin_actual[0]);
                VinRaw1.Text = Convert.ToString(SDN.Calibration.Vin_raw[0]);
                Vin2.Text = Convert.ToString(SDN.Calibration.Vin_actual[1]);
                VinRaw2.Text = Convert.ToString(SDN.Calibration.Vin_raw[1]);

                Iin1.Text = Convert.ToString(SDN.Calibration.Iin_actual[0]);
                Iin2.Text = Convert.ToString(SDN.Calibration.Iin_actual[1]);
                Iin3.Text = Convert.ToString(SDN.Calibration.Iin_actual[2]);
                Iin4.Text = Convert.ToString(SDN.Calibration.Iin_actual[3]);
                IinRaw1.Text = Convert.ToString(SDN.Calibration.Iin_raw[0]);
                IinRaw2.Text = Convert.ToString(SDN.Calibration.Iin_raw[1]);
                IinRaw3.Text = Convert.ToString(SDN.Calibration.Iin_raw[2]);
                IinRaw4.Text = Convert.ToString(SDN.Calibration.Iin_raw[3]);

                Vout1.Text = Convert.ToString(SDN.Calibration.Vout_actual[0]);
                VoutRaw1.Text = Convert.ToString(SDN.Calibration.Vout_raw[0]);

                Iout1.Text = Convert.ToString(SDN.Calibration.Iout_actual[0]);
                IoutRaw1.Text = Convert.ToString(SDN.Calibration.Iout_raw[0]);
                Iout2.Text = Convert.ToString(SDN.Calibration.Iout_actual[1]);
                IoutRaw2.Text = Convert.ToString(SDN.Calibration.Iout_raw[1]);

                // Constant A goes to box 1 through E to box 5, for each of the four quantities.
                VinCons1.Text = Convert.ToString(vin_constantA);
                VinCons2.Text = Convert.ToString(vin_constantB);
                VinCons3.Text = Convert.ToString(vin_constantC);
                VinCons4.Text = Convert.ToString(vin_constantD);
                VinCons5.Text = Convert.ToString(vin_constantE);

                IinCons1.Text = Convert.ToString(iin_constantA);
                IinCons2.Text = Convert.ToString(iin_constantB);
                IinCons3.Text = Convert.ToString(iin_constantC);
                IinCons4.Text = Convert.ToString(iin_constantD);
                IinCons5.Text = Convert.ToString(iin_constantE);

                VoutCons1.Text = Convert.ToString(vout_constantA);
                VoutCons2.Text = Convert.ToString(vout_constantB);
                VoutCons3.Text = Convert.ToString(vout_constantC);
                VoutCons4.Text = Convert.ToString(vout_constantD);
                VoutCons5.Text = Convert.ToString(vout_constantE);

                IoutCons1.Text = Convert.ToString(iout_constantA);
                IoutCons2.Text = Convert.ToString(iout_constantB);
                IoutCons3.Text = Convert.ToString(iout_constantC);
                IoutCons4.Text = Convert.ToString(iout_constantD);
                IoutCons5.Text = Convert.ToString(iout_constantE);
                // The form is already visible, so this call changes nothing unless it was hidden.
                Show();

                TraceLogs("Raw and Actual Values are recorded. Proceed to Calibration");
            }
            catch (Exception ex)
            {

                TraceLogs(ex.Message);
            }
           

        }

        private void saveDlog_Click(object sender, EventArgs e)
        {
            // `saveReading` must fill `longMessage` before `LogWrite` writes it.
            saveReading();
            LogWrite(longMessage);
        }

        /// <summary>
        /// Reads the log values back from the screen rather than from the fields. Every TextBox
        /// directly inside the three group boxes and the trace panel is copied in `Controls` order
        /// into `measvalues`. The fixed indices below therefore depend on that order.
        /// </summary>
        public void saveReading()
        {
            string[] measvalues = new string[62];
            try
            {
                int i = 0;

                // `OfType` keeps only direct TextBox children. Boxes nested in inner containers
                // are not collected.
                foreach (TextBox txt in groupBox1.Controls.OfType<TextBox>())
                {
                    measvalues[i] = txt.Text;
                    i++;
                }


                foreach (TextBox txt in groupBox2.Controls.OfType<TextBox>())
                {
                    measvalues[i] = txt.Text;
                    i++;
                }

                foreach (TextBox txt in groupBox3.Controls.OfType<TextBox>())
                {
                    measvalues[i] = txt.Text;
                    i++;
                }

                // Slots 58 to 61, used for the live readings, are filled only if the four
                // containers hold at least 62 text boxes in total.
                foreach (TextBox txt in pnlTrace.Controls.OfType<TextBox>())
                {
                    measvalues[i] = txt.Text;
                    i++;
                }



            }
            catch (Exception ex)
            {
                // More than 62 boxes overflows the array. The overflow is traced, and the slots
                // already filled are kept.
                TraceLogs(ex.Message);

            }
            // Each label is paired with a fixed slot, for example Vin RawValue1 with slot 17 and
            // ActualValue1 with slot 8. Adding, removing or reordering a text box shifts these
            // pairings. A slot left null adds nothing, so the line shows just its label and comma.
            string[] tempstring = { "VinParamaters", "RawValue1," + measvalues[17], "RawValue2," + measvalues[16],
                                       "ActualValue1," + measvalues[8], "ActualValue2," + measvalues[3],
                                       "ConstantA," + measvalues[18], "ConstantB," + measvalues[23],
                                       "ConstantC," + measvalues[21], "ConstantD," + measvalues[31],
                                       "ConstantE," + measvalues[29], "IinParamaters", "RawValue1," + measvalues[15],
                                       "RawValue2," + measvalues[14], "RawValue1," + measvalues[10],
                                       "RawValue2," + measvalues[9], "ActualValue1," + measvalues[7],
                                       "ActualValue2," + measvalues[6], "ActualValue1," + measvalues[5],
                                       "ActualValue2," + measvalues[4], "ConstantA," + measvalues[34],
                                       "ConstantB," + measvalues[22], "ConstantC," + measvalues[24],
                                       "ConstantD," + measvalues[19], "ConstantE," + measvalues[20],
                                       "VoutParamaters", "RawValue1," + measvalues[13], "ActualValue1," + measvalues[2],
                                       "ConstantA," + measvalues[27], "ConstantB," + measvalues[28],
                                       "ConstantC," + measvalues[30], "ConstantD," + measvalues[25],
                                       "ConstantE," + measvalues[26], "IoutParamaters", "RawValue1," + measvalues[12],
                                       "RawValue2," + measvalues[11], "ActualValue1," + measvalues[1],
                                       "ActualValue2," + measvalues[0], "ConstantA," + measvalues[35],
                                       "ConstantB," + measvalues[36], "ConstantC," + measvalues[37],
                                       "ConstantD," + measvalues[32], "ConstantE," + measvalues[33],
                                       "Actual reading", "Vin," + measvalues[61], "Iin," + measvalues[60],
                                       "Vout," + measvalues[59], "Iout," + measvalues[58] };
            // Copies the 47 built lines into `longMessage` in order.
            int count = 0;
            foreach (string entry in tempstring)
            {
                longMessage[count] = entry;
                count++;
            }


        }

        public void LogWrite(string[] stringArray)
        {
            // Nothing is written if the dialog is cancelled.
            var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "log files|*.log";
            saveFileDialog.Title = "Save Datalog";
            saveFileDialog.RestoreDirectory = true;

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                string logFilename = saveFileDialog.FileName;
                try
                {
                    // Any existing file at the chosen path is removed, and a pause comes before
                    // the new file is created.
                    if (File.Exists(logFilename))
                        File.Delete(logFilename);

                    Thread.Sleep(100);


                    // The file starts with a header line and a time-and-date line, then one line
                    // per entry. A null entry writes an empty line.
                    using (StreamWriter outputFile = File.CreateText(logFilename))
                    {
                        outputFile.WriteLine("Log Entry : ");
                        outputFile.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                            DateTime.Now.ToLongDateString());

                        foreach (string logmessage in stringArray)
                        {
                            outputFile.WriteLine(logmessage);
                        }

                        outputFile.Close();
                        outputFile.Dispose();
                    }
                    TraceLogs("Log was recorded to " + logFilename);

                }
                catch (Exception ex)
                {

                    // A write failure is traced, and no success line is added.
                    TraceLogs(ex.Message);
                }
            }
        }


        private void pnlMain_MouseDown(object sender, MouseEventArgs e)
        {
            // A mouse press on the main panel is handed to `MouseDrag.Drag` along with the form.
            MouseDrag.Drag(this);
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Fills one preset set of addresses and load labels. Nothing reaches `sdn` until OK is
        /// pressed, and the radio buttons are disabled while in Cancel mode.
        /// </summary>
        private void radioButton1_Click(object sender, EventArgs e)
        {
            eepText.Text = "172";
            mcutext.Text = "194";
            IinLoad1.Text = "0";
            IinLoad2.Text = "1";
            IinLoad3.Text = "2";
            IinLoad4.Text = "10";
            IoutLoad1.Text = "0";
            IoutLoad2.Text = "10";

        }

        /// <summary>
        /// The second preset. Its load labels are double the first's: 0, 2, 4, 20 against 0, 1, 2,
        /// 10.
        /// </summary>
        private void radioButton2_Click(object sender, EventArgs e)
        {
            eepText.Text = "166";
            mcutext.Text = "206";
            IinLoad1.Text = "0";
            IinLoad2.Text = "2";
            IinLoad3.Text = "4";
            IinLoad4.Text = "20";
            IoutLoad1.Text = "0";
            IoutLoad2.Text = "20";
        }

        private void readEEP_Click(object sender, EventArgs e)
        {
            // `res` starts false, so an exception traces its message and then also "EEPROM read
            // Failed".
            bool res = false;
            try
            {
                res = sdn.SDN_ReadConstants();
            }
            catch (Exception ex)
            {

                TraceLogs(ex.Message);
            }




            if (res)
            {
                // The boxes are updated only after a successful read; on failure they keep their
                // previous contents.
                VinConsRead1.Text = Convert.ToString(sdn.VinA);
                VinConsRead2.Text = Convert.ToString(sdn.VinB);
                VinConsRead3.Text = Convert.ToString(sdn.VinC);
                VinConsRead4.Text = Convert.ToString(sdn.VinD);
                VinConsRead5.Text = Convert.ToString(sdn.VinE);

                VoutConsRead1.Text = Convert.ToString(sdn.VoutA);
                VoutConsRead2.Text = Convert.ToString(sdn.VoutB);
                VoutConsRead3.Text = Convert.ToString(sdn.VoutC);
                VoutConsRead4.Text = Convert.ToString(sdn.VoutD);
                VoutConsRead5.Text = Convert.ToString(sdn.VoutE);

                IinConsRead1.Text = Convert.ToString(sdn.IinA);
                IinConsRead2.Text = Convert.ToString(sdn.IinB);
                IinConsRead3.Text = Convert.ToString(sdn.IinC);
                IinConsRead4.Text = Convert.ToString(sdn.IinD);
                IinConsRead5.Text = Convert.ToString(sdn.IinE);

                IoutConsRead1.Text = Convert.ToString(sdn.IoutA);
                IoutConsRead2.Text = Convert.ToString(sdn.IoutB);
                IoutConsRead3.Text = Convert.ToString(sdn.IoutC);
                IoutConsRead4.Text = Convert.ToString(sdn.IoutD);
                IoutConsRead5.Text = Convert.ToString(sdn.IoutE);

                TraceLogs("EEPROM read successful");
            }
            else
            {

                TraceLogs("EEPROM read Failed");
            }

        }

        private void btnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            pnlCal.Hide();
            pnlMain.Show();
        }

        private void readValues_Click(object sender, EventArgs e)
        {
            // Disabled while the read runs and re-enabled on both paths.
            readValues.Enabled = false;

            if (SDN_UpdateReporting())
            {
                // The reporting values are read only after `SDN_UpdateReporting` returns true,
                // because it is what makes `sdn` compute them.
                Vin_Read = sdn.Vin_Rep;
                Iin_Read = sdn.Iin_Rep;
                Vout_Read = sdn.Vout_Rep;
                Iout_Read = sdn.Iout_Rep;

                updatePanel();
            }
            else
            {
                // A failed read shows no readings rather than old ones.
                Vin_rep.Clear();
                Iin_rep.Clear();
                Vout_rep.Clear();
                Iout_rep.Clear();
            }
            readValues.Enabled = true;
        }

        /// <summary>
        /// Constants are read first because ComputeReporting turns the raw values into readings
        /// using them. The port is opened on the stored comport and addressed at mcu. A failed
        /// read is traced and returns false.
        /// </summary>
        private bool SDN_UpdateReporting()
        {
            try
            {

                if (!sdn.SDN_ReadConstants()) throw new Exception("EEPROM read failed");
                I2C.Name = comport;
                // The bridge is opened fresh for each live read and closed straight after it.
                I2C.OpenPort();
                I2C.SlaveAddress = (byte)mcu;
                bool read = SDN_ReadRaw();
                // `SDN_ReadRaw` catches its own exceptions, so this line is reached and the port
                // is closed before the result is checked.
                I2C.ClosePort();
                if (!read) throw new Exception("MCU read failed");
                // Turns the raw values just stored into the readings that `readValues_Click` reads
                // from `sdn`.
                sdn.ComputeReporting();
                return true;
            }
            catch (Exception ex)
            {

                TraceLogs($"{DateTime.Now.ToLongTimeString()} {ex.Message}");
                return false;
            }

        }
        /// <summary>
        /// Performs one write-read on the bridge: it sends a two-byte command, asks for 16 bytes
        /// back and hands them to `sdn`.
        /// </summary>
        private bool SDN_ReadRaw()
        {
            try
            {
                byte[] cmdArray;
                byte[] rxBytes;
                bool functionRetval;

                cmdArray = new byte[] { 0, 32 };
                rxBytes = new byte[255];
                // The command length is passed as a byte and 16 bytes are requested. The out
                // parameter supplies the received array.
                functionRetval = I2C.I2CWriteRead((byte)cmdArray.Length, cmdArray, 16, out rxBytes);

                // A failed write-read leaves the raw values as they were.
                if (!functionRetval) return false;
                sdn.UpdateRawValues(rxBytes);
                // Rewind the sample slot so the next calibration point fills its own 8 samples.
                sdn.UpdatedRaw();
                return true;
            }
            catch (Exception)
            {
                // Any exception reports false, so the caller traces "MCU read failed".
                return false;
            }

        }
        /// <summary>
        /// Shows the four live readings using the current culture's number format.
        /// </summary>
        private void updatePanel()
        {
            Vin_rep.Text = Vin_Read.ToString();
            Iin_rep.Text = Iin_Read.ToString();
            Vout_rep.Text = Vout_Read.ToString();
            Iout_rep.Text = Iout_Read.ToString();

        }
    }




}
