/*
 * Drives the accuracy panel of frmCal through a Session against the bridge that Bench runs on
 * Bench.Port. Open picks a preset, types the MCU and EEPROM addresses, selects the port, presses
 * OK and Accuracy, and checks that the panels swap. Choose picks a condition, Actuals fills the
 * four actual-value boxes, and btnAccRead reads the device and appends lines to the form's
 * saveMessage array. The tests check each condition's set values, which condition controls stay
 * enabled, the logged lines and their error figures, the saved file, the resets, and what a bad
 * entry or a failed read does.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SDN_CALIBRATION1.Tests
{
    /// <summary>
    /// Sharing the "bench" collection gives these tests the one Bench fixture, so the bridge is
    /// already listening on Bench.Port.
    /// </summary>
    [Collection("bench")]
    public class AccuracyTests
    {
        /// <summary>
        /// These are the names cond1 to cond8, in order, so index i in Enabled's result is
        /// condition i + 1.
        /// </summary>
        private static readonly string[] Conditions = Enumerable.Range(1, 8).Select(i => "cond" + i).ToArray();

        /// <summary>Preset, then the MCU address (the stand-in answers at 194 and 172), OK, Accuracy.</summary>
        private static Session Open(string preset, string mcu = "194")
        {
            var s = new Session();
            s.Click(preset);
            s.Type("mcutext", mcu);
            s.Type("eepText", "172");
            // The port has to be selected before OK. With no port chosen, the probe fails (see
            // FailedPortProbeLetsAnotherPortBeChosen).
            s.Get<ComboBox>("cmbPort").SelectedItem = Bench.Port;
            s.Click("btnOK");
            s.Click("btnAccuracy");
            // Open fails at once when OK or Accuracy did not take effect, so every test starts on
            // pnlAcc.
            Assert.True(s.Get<Panel>("pnlAcc").Visible);
            Assert.False(s.Get<Panel>("pnlMain").Visible);
            return s;
        }

        /// <summary>
        /// Session.Click only presses buttons and radio buttons, so a condition is chosen by
        /// raising its mouse-click handler with a left click.
        /// </summary>
        private static void Choose(Session s, int condition) =>
            s.Raise("cond" + condition, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));

        private static void Actuals(Session s, string vin, string iin, string vout, string iout)
        {
            s.Type("accVinAct", vin);
            s.Type("accIinAct", iin);
            s.Type("accVoutAct", vout);
            s.Type("accIoutAct", iout);
        }

        /// <summary>
        /// Enabled is read fresh each call and gives one flag per condition, cond1 first.
        /// </summary>
        private static bool[] Enabled(Session s) => Conditions.Select(c => s.Get<Control>(c).Enabled).ToArray();

        [Fact]
        public void ConditionsShowTheirSetValuesAndRecordReadingsWithTheirError()
        {
            using (var s = Open("radioButton1"))
            {
                s.Get<NumericUpDown>("numericUpDown1").Value = 1;
                Choose(s, 1);
                Assert.Equal("Input actual values", s.Messages.Last());
                Assert.Equal(new[] { "85", "0" }, new[] { s.Text("setVin"), s.Text("setLoad") });
                // After condition 1 is chosen, only cond1 is locked.
                Assert.Equal(new[] { false, true, true, true, true, true, true, true }, Enabled(s));
                // No load: the output current's error is its absolute difference, not a division by 0.
                Actuals(s, "12.6", "26", "12", "0");
                // With bench word 1200 and the Vin coefficients 0.01 and 0.5, the reading is 0.01
                // × 1200 + 0.5 = 12.5.
                s.Click("btnAccRead");
                Assert.Equal("Proceed next condition", s.Messages.Last());
                // One read produces two "Static Delay [200]" trace lines.
                Assert.Equal(2, s.Trace.Count(l => l == "Static Delay [200]"));
                Assert.False(s.Get<Control>("btnAccRead").Enabled);
                double read = double.Parse(s.Text("accVinRead"));
                Assert.Equal(12.5, read, 4);
                // Each condition appends 17 entries: a header, then ACT, READ and RAW for Vin,
                // Iin, Vout and Iout, with an error line after each parameter's RAW. Vin occupies
                // entries 1 to 4, Iin 5 to 8, Vout 9 to 12 and Iout 13 to 16.
                var log = s.Get<string[]>("saveMessage");
                Assert.Equal(new[] { "Accuracy Checking", "Vin_COND1_ACT,12.6", "Vin_COND1_READ," + s.Text("accVinRead"),
                    "Vin_COND1_RAW,1200" }, log.Take(4));
                // The error is the absolute percentage difference from the actual value: |12.6 −
                // 12.5| / 12.6 × 100 ≈ 0.794.
                Assert.Equal(Math.Abs((12.6 - read) / 12.6 * 100), double.Parse(log[4].Split(',')[1]), 6);
                Assert.Equal(new[] { "Iin_COND1_ACT,26", "Iin_COND1_READ," + s.Text("accIinRead"), "Iin_COND1_RAW,2100" }, log.Skip(5).Take(3));
                Assert.Equal(new[] { "Vout_COND1_ACT,12", "Vout_COND1_READ," + s.Text("accVoutRead"), "Vout_COND1_RAW,2400" }, log.Skip(9).Take(3));
                // The Iout reading is 0.0125 × 800 + 0.1 = 10.1. With an actual value of 0, the
                // error line carries that same 10.1.
                Assert.Equal(new[] { "Iout_COND1_ACT,0", "Iout_COND1_READ," + s.Text("accIoutRead"), "Iout_COND1_RAW,800",
                    "Iout_COND1_ACCURACY," + s.Text("accIoutRead") }, log.Skip(13).Take(4));

                // Choosing a new condition clears the reading boxes but keeps the typed actual
                // values, so the second read logs 12.6 again.
                Choose(s, 2);
                Assert.Equal(new[] { "111", "1.43" }, new[] { s.Text("setVin"), s.Text("setLoad") });
                // A condition that has been chosen stays locked, so cond1 and cond2 are now both
                // disabled.
                Assert.Equal(new[] { false, false, true, true, true, true, true, true }, Enabled(s));
                Assert.Equal("", s.Text("accVinRead"));
                s.Click("btnAccRead");
                Assert.Equal("Accuracy Checking", log[17]);
                Assert.Equal("Vin_COND2_ACT,12.6", log[18]);
                // Condition 2's block fills entries 17 to 33, so entry 34 is still unset.
                Assert.Null(log[34]);
            }
        }

        [Fact]
        public void ConditionEightEnablesSaveAndRefreshResets()
        {
            using (var s = Open("radioButton2"))
            {
                // The radioButton2 preset gives its own set values for each condition, here 189
                // and 11.44 for condition 5.
                Choose(s, 5);
                Assert.Equal(new[] { "189", "11.44" }, new[] { s.Text("setVin"), s.Text("setLoad") });
                Actuals(s, "12.5", "26", "12", "10.1");
                s.Click("btnAccRead");
                Choose(s, 8);
                Assert.Equal(new[] { "265", "20" }, new[] { s.Text("setVin"), s.Text("setLoad") });
                // Choosing condition 8 locks all eight conditions, whatever was read before.
                Assert.All(Enabled(s), Assert.False);
                Assert.False(s.Get<Control>("btnAccSave").Enabled);
                s.Click("btnAccRead");
                // Save becomes available only after the read at condition 8.
                Assert.True(s.Get<Control>("btnAccSave").Enabled);

                var file = Path.GetTempFileName() + ".log";
                s.SaveAs = file;
                s.Click("btnAccSave");
                var lines = File.ReadAllLines(file).Skip(2).ToArray();
                File.Delete(file);
                // The file holds 136 lines after its two header lines, 8 × 17 entries. Condition
                // 8's block starts at entry 17, right after condition 5's block, so blocks follow
                // the reading order, not the condition number.
                Assert.Equal(136, lines.Length);
                Assert.Equal(new[] { "Accuracy Checking", "Vin_COND5_ACT,12.5" }, lines.Take(2));
                Assert.Equal(new[] { "Accuracy Checking", "Vin_COND8_ACT,12.5" }, lines.Skip(17).Take(2));

                // Saving resets the panel: the conditions are unlocked, Save is disabled, the set
                // values show "-", and every log entry is cleared.
                Assert.All(Enabled(s), Assert.True);
                Assert.False(s.Get<Control>("btnAccSave").Enabled);
                Assert.Equal("-", s.Text("setVin"));
                Assert.All(s.Get<string[]>("saveMessage"), Assert.Null);

                Choose(s, 3);
                s.Click("btnAccRead");
                // Refresh makes the same reset without saving.
                s.Click("btnRefresh");
                Assert.All(Enabled(s), Assert.True);
                Assert.Equal(new[] { "-", "-" }, new[] { s.Text("setVin"), s.Text("setLoad") });
                Assert.All(s.Get<string[]>("saveMessage"), Assert.Null);

                s.Click("btnReturn");
                Assert.True(s.Get<Panel>("pnlMain").Visible);
                Assert.False(s.Get<Panel>("pnlAcc").Visible);
            }
        }

        /// <summary>
        /// An actual value that is not a number, and a read that fails, both leave the log empty
        /// and btnAccRead enabled, so the same condition can be read again.
        /// </summary>
        [Fact]
        public void NonNumericActualValueOrFailedReadIsReportedAndNothingRecorded()
        {
            using (var s = Open("radioButton1"))
            {
                Choose(s, 1);
                Actuals(s, "12.6", "abc", "12", "10.2");
                s.Click("btnAccRead");
                // The parse error is shown in a message box and also written as the last trace
                // line.
                Assert.Equal(s.Trace.Last(), s.Messages.Last());
                Assert.NotEqual("Proceed next condition", s.Messages.Last());
                Assert.All(s.Get<string[]>("saveMessage"), Assert.Null);
                Assert.True(s.Get<Control>("btnAccRead").Enabled);
            }
            // The bridge answers only at addresses 194 and 172, so an MCU address of 150 makes the
            // read fail.
            using (var s = Open("radioButton1", "150"))
            {
                Choose(s, 1);
                Actuals(s, "12.6", "26", "12", "10.2");
                s.Click("btnAccRead");
                Assert.Equal("Read failed", s.Messages.Last());
                // The trace line before the last one ends with "MCU read failed", and the reading
                // boxes stay empty.
                Assert.EndsWith("MCU read failed", s.Trace[s.Trace.Length - 2]);
                Assert.Equal("", s.Text("accVinRead"));
                Assert.All(s.Get<string[]>("saveMessage"), Assert.Null);
                Assert.True(s.Get<Control>("btnAccRead").Enabled);
            }
        }
    }
}
