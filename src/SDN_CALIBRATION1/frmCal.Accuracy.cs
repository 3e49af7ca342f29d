/*
 * Runs the accuracy check on the accuracy panel. The operator picks one of eight set conditions,
 * types the measured actual values for Vin, Iin, Vout and Iout, and presses Read. Read polls the
 * unit through SDN_UpdateReporting, shows the reported and raw values, and computes the percent
 * errors. recordData then appends a 17-line block for the condition to saveMessage at saveIndex,
 * and the blocks are written with LogWrite once condition 8 has been recorded. condNum, saveIndex,
 * saveMessage, shortMessage and the Actual, Read and PER_ERROR fields are shared form state, so
 * the expected order is: pick a condition, enter the actuals, press Read, then save after
 * condition 8.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SDN;

namespace SDN_CALIBRATION1
{
    public partial class frmCal : Form
    {
        private void cond_MouseClick(object sender, MouseEventArgs e)
        {
            //select from condition 1-8
            clearTable();
            btnAccRead.Enabled = true;
            // radioButton1 selects between two tables of set values. Both use the same Vin steps
            // (85 to 241 in steps of 26, then 265). The second table doubles each load value, so
            // condition 2 gives 1.43 in one table and 2.86 in the other.
            if (radioButton1.Checked)
            {
                // The sender is cast to RadioButton and matched by its Text. Text matching none of
                // the cases falls to default, which leaves condNum, the set strings and the
                // buttons as they were, although the table has already been cleared.
                switch (((RadioButton)sender).Text)
                {
                    case "Condition 1":
                        string[] values = { "85", "0" };
                        updateString(values);
                        // Only the conditions numbered above the chosen one stay enabled. For
                        // example, choosing condition 3 enables 4 to 8, and choosing 8 disables
                        // all of them, so conditions can only move forward until refreshpnlAcc
                        // enables all eight again.
                        updateButtons(new bool[] { false, true, true, true, true, true, true, true });
                        condNum = 1;
                        break;
                    case "Condition 2":
                        values = new string[] { "111", "1.43" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, true, true, true, true, true, true });
                        condNum = 2;
                        break;
                    case "Condition 3":
                        values = new string[] { "137", "2.86" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, true, true, true, true, true });
                        condNum = 3;
                        break;
                    case "Condition 4":
                        values = new string[] { "163", "4.29" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, true, true, true, true });
                        condNum = 4;
                        break;
                    case "Condition 5":
                        values = new string[] { "189", "5.72" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, true, true, true });
                        condNum = 5;
                        break;
                    case "Condition 6":
                        values = new string[] { "215", "7.15" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, false, true, true });
                        condNum = 6;
                        break;
                    case "Condition 7":
                        values = new string[] { "241", "8.58" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, false, false, true });
                        condNum = 7;
                        break;
                    case "Condition 8":
                        values = new string[] { "265", "10" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, false, false, false });
                        condNum = 8;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                switch (((RadioButton)sender).Text)
                {
                    case "Condition 1":
                        string[] values = { "85", "0" };
                        updateString(values);
                        updateButtons(new bool[] { false, true, true, true, true, true, true, true });
                        condNum = 1;
                        break;
                    case "Condition 2":
                        values = new string[] { "111", "2.86" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, true, true, true, true, true, true });
                        condNum = 2;
                        break;
                    case "Condition 3":
                        values = new string[] { "137", "5.72" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, true, true, true, true, true });
                        condNum = 3;
                        break;
                    case "Condition 4":
                        values = new string[] { "163", "8.58" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, true, true, true, true });
                        condNum = 4;
                        break;
                    case "Condition 5":
                        values = new string[] { "189", "11.44" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, true, true, true });
                        condNum = 5;
                        break;
                    case "Condition 6":
                        values = new string[] { "215", "14.3" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, false, true, true });
                        condNum = 6;
                        break;
                    case "Condition 7":
                        values = new string[] { "241", "17.16" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, false, false, true });
                        condNum = 7;
                        break;
                    case "Condition 8":
                        values = new string[] { "265", "20" };
                        updateString(values);
                        updateButtons(new bool[] { false, false, false, false, false, false, false, false });
                        condNum = 8;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Empties the read and raw boxes so no figures from the previous condition remain. The
        /// actual-value boxes keep their text and only lose their grey marking.
        /// </summary>
        private void clearTable()
        {
            //clear values from prev condition
            accVinRead.Text = "";
            accIinRead.Text = "";
            accVoutRead.Text = "";
            accIoutRead.Text = "";
            rawVin.Text = "";
            rawIin.Text = "";
            rawVout.Text = "";
            rawIout.Text = "";
            // This resets the grey colour that accAct_Leave applies, marking the fields as not
            // yet entered for the new condition.
            accVinAct.BackColor = System.Drawing.Color.White;
            accIinAct.BackColor = System.Drawing.Color.White;
            accVoutAct.BackColor = System.Drawing.Color.White;
            accIoutAct.BackColor = System.Drawing.Color.White;
            // The prompt is modal, so Read is re-enabled in cond_MouseClick only after it is
            // dismissed.
            MessageBox.Show("Input actual values", "Accuracy checking");
        }

        /// <summary>
        /// show needs at least eight entries: entry i sets cond(i+1).Enabled, and a shorter array
        /// throws IndexOutOfRangeException.
        /// </summary>
        private void updateButtons(bool[] show)
        {
            //updates condition displayed in the lower panel
            cond1.Enabled = show[0];
            cond2.Enabled = show[1];
            cond3.Enabled = show[2];
            cond4.Enabled = show[3];
            cond5.Enabled = show[4];
            cond6.Enabled = show[5];
            cond7.Enabled = show[6];
            cond8.Enabled = show[7];
        }

        private void updateString(string[] values)
        {
            // The first element goes to setVin and the second to setLoad, matching the order of
            // the pairs in cond_MouseClick.
            setVin.Text = values[0];
            setLoad.Text = values[1];
        }

        private void btnAccuracy_Click(object sender, EventArgs e)
        {
            // Exactly one of the three panels is left visible, so the accuracy panel replaces both
            // the main and calibration panels.
            pnlMain.Hide();
            pnlCal.Hide();
            pnlAcc.Show();
        }

        private void btnReturn_Click(object sender, EventArgs e)
        {
            pnlAcc.Hide();
            pnlCal.Hide();
            pnlMain.Show();
        }

        private void btnAccRead_Click(object sender, EventArgs e)
        {
            try
            {
                // The loop makes rdbk + 1 passes, so rdbk 0 reads once and rdbk 2 reads three
                // times. Each pass overwrites the same fields, which means only the last pass's
                // values and errors reach recordData.
                for (int i = 0; i <= rdbk; i++)
                {
                    Vin_Actual = Convert.ToDouble(accVinAct.Text);
                    Iin_Actual = Convert.ToDouble(accIinAct.Text);
                    Vout_Actual = Convert.ToDouble(accVoutAct.Text);
                    Iout_Actual = Convert.ToDouble(accIoutAct.Text);
                    // Read is disabled during the read. After a successful read it stays disabled
                    // until another condition is clicked, so the same condition cannot be recorded
                    // twice by pressing Read again.
                    btnAccRead.Enabled = false;
                    // A false result from SDN_UpdateReporting stops every remaining pass and skips
                    // recordData.
                    if (!SDN_UpdateReporting()) throw new Exception("Read failed");
                    Vin_Read = sdn.Vin_Rep;
                    Iin_Read = sdn.Iin_Rep;
                    Vout_Read = sdn.Vout_Rep;
                    Iout_Read = sdn.Iout_Rep;
                    // The error is taken relative to the entered actual value. For example, actual
                    // 100 and read 99.5 gives 0.5. A zero actual (no load) has no relative error,
                    // so the absolute difference is taken instead.
                    this.Vin_PER_ERROR = Vin_Actual == 0 ? Math.Abs(Vin_Read) : Math.Abs((Vin_Actual - Vin_Read) / Vin_Actual * 100);
                    this.Iin_PER_ERROR = Iin_Actual == 0 ? Math.Abs(Iin_Read) : Math.Abs((Iin_Actual - Iin_Read) / Iin_Actual * 100);
                    this.Vout_PER_ERROR = Vout_Actual == 0 ? Math.Abs(Vout_Read) : Math.Abs((Vout_Actual - Vout_Read) / Vout_Actual * 100);
                    this.Iout_PER_ERROR = Iout_Actual == 0 ? Math.Abs(Iout_Read) : Math.Abs((Iout_Actual - Iout_Read) / Iout_Actual * 100);
                    updateAccPanel();
                    // Delay sleeps the calling thread, here the UI thread, for 200 ms between
                    // passes.
                    Delay(200);
                }
                TraceLogs("Read successful");
                // This runs only after every pass succeeds, so a failed read leaves saveMessage
                // and saveIndex unchanged, and the condition can be read again.
                recordData();
                MessageBox.Show("Proceed next condition", "Accuracy checking");
            }
            catch (Exception x)
            {
                TraceLogs(x.Message);
                // Re-enabling Read lets the operator correct the actual values and retry the same
                // condition.
                btnAccRead.Enabled = true;
                MessageBox.Show(x.Message);
            }
        }

        /// <summary>
        /// Appends this condition's 17 lines to saveMessage at the running offset saveIndex. After
        /// condition 8 the offset returns to 0 and Save is enabled. A condition recorded twice
        /// would shift every later block.
        /// </summary>
        private void recordData()
        {
            // Both branches save and append the block the same way. Only condition 8 also resets
            // saveIndex and enables Save.
            if (condNum < 8)
            {
                saveAccReading(condNum);
                foreach (string str in shortMessage)
                {
                    saveMessage[saveIndex] = str;
                    saveIndex++;
                }
            }
            else
            {
                saveAccReading(condNum);
                foreach (string str in shortMessage)
                {
                    saveMessage[saveIndex] = str;
                    saveIndex++;
                }
                saveIndex = 0;
                btnAccSave.Enabled = true;
            }
        }

        /// <summary>
        /// Writes a trace line before sleeping, so each pause appears in the trace log with its
        /// length.
        /// </summary>
        private void Delay(int ms)
        {
            TraceLogs(string.Format("Static Delay [{0}]", ms));
            System.Threading.Thread.Sleep(ms);
        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                // NumericUpDown.Value is a decimal, and the cast to int drops any fractional part.
                rdbk = (int)numericUpDown1.Value;
            }
            catch (Exception x)
            {
                TraceLogs(x.Message);
            }
        }

        private void updateAccPanel()
        {
            try
            {
                // ToString uses the current culture, so these are the strings that saveAccReading
                // later reads back from the boxes.
                accVinRead.Text = Vin_Read.ToString();
                accIinRead.Text = Iin_Read.ToString();
                accVoutRead.Text = Vout_Read.ToString();
                accIoutRead.Text = Iout_Read.ToString();
                rawVin.Text = sdn.Vin_Raw.ToString();
                rawIin.Text = sdn.Iin_Raw.ToString();
                rawVout.Text = sdn.Vout_Raw.ToString();
                rawIout.Text = sdn.Iout_Raw.ToString();
            }
            catch (Exception x)
            {
                TraceLogs(x.Message);
            }
        }

        private void btnAccSave_Click(object sender, EventArgs e)
        {
            // LogWrite receives the whole 136-entry buffer, including any entries that no
            // condition filled.
            LogWrite(saveMessage);
            refreshpnlAcc();
        }

        private void refreshpnlAcc()
        {
            //refresh accuracypanel
            string[] values = new string[] { "-", "-" };
            updateString(values);
            updateButtons(new bool[] { true, true, true, true, true, true, true, true });
            btnAccSave.Enabled = false;
            // 136 entries is 8 conditions of 17 lines each, so the whole buffer is emptied and the
            // next recording starts again at condition 1.
            Array.Clear(saveMessage, 0, 136);
            saveIndex = 0;
            condNum = 1;
        }

        public void saveAccReading(int num)
        {
            //saves accuracy checking data in shortMessage
            string[] accresult = new string[16];
            try
            {
                int i = 0;
                //get all input values
                foreach (TextBox box in pnlAcc.Controls.OfType<TextBox>())
                {
                    accresult[i] = box.Text;
                    i++;
                }
                //add per_error values
                accresult[12] = Vin_PER_ERROR.ToString();
                accresult[13] = Iin_PER_ERROR.ToString();
                accresult[14] = Vout_PER_ERROR.ToString();
                accresult[15] = Iout_PER_ERROR.ToString();
            }
            catch (Exception x)
            {
                TraceLogs(x.Message);
            }

            //Adds values to short logfile message
            string[] message = new string[] {
               "Accuracy Checking",
               "Vin_COND"+num+"_ACT,"+accresult[10],
               "Vin_COND"+num+"_READ,"+accresult[6],
               "Vin_COND"+num+"_RAW,"+accresult[2],
               "Vin_COND"+num+"_ACCURACY,"+accresult[12],
               "Iin_COND"+num+"_ACT,"+accresult[11],
               "Iin_COND"+num+"_READ,"+accresult[7],
               "Iin_COND"+num+"_RAW,"+accresult[3],
               "Iin_COND"+num+"_ACCURACY,"+accresult[13],
               "Vout_COND"+num+"_ACT,"+accresult[8],
               "Vout_COND"+num+"_READ,"+accresult[4],
               "Vout_COND"+num+"_RAW,"+accresult[0],
               "Vout_COND"+num+"_ACCURACY,"+accresult[14],
               "Iout_COND"+num+"_ACT,"+accresult[9],
               "Iout_COND"+num+"_READ,"+accresult[5],
               "Iout_COND"+num+"_RAW,"+accresult[1],
               "Iout_COND"+num+"_ACCURACY,"+accresult[15]
           };
            // shortMessage receives 17 lines: a heading, then ACT, READ, RAW and ACCURACY for each
            // of Vin, Iin, Vout and Iout. A null accresult entry concatenates as empty text,
            // leaving a label with no value.
            int index = 0;
            foreach (string str in message)
            {
                shortMessage[index] = str;
                index++;
            }
        }

        /// <summary>
        /// Leave fires whenever focus moves off the box, so a visit greys it whether or not its
        /// text changed.
        /// </summary>
        private void accAct_Leave(object sender, EventArgs e)
        {
            ((TextBox)sender).BackColor = System.Drawing.Color.DarkGray;
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Refresh discards any blocks recorded so far as well as resetting the condition
            // buttons.
            refreshpnlAcc();
        }

        /// <summary>
        /// Disposes the designer's component container only when called through Dispose rather than
        /// from a finalizer, then lets Form release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
