/*
 * Checks the main panel: the port list and locked controls at start, the presets and the OK/Cancel
 * toggle, address validation, recovery from a failed port probe, the EEPROM coefficients, live
 * readings from the bench words, dragging, and moving between panels and closing. Number parses a
 * box's text as a double. The expected values come from Bench's default words and the coefficients
 * in its EEPROM file.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SDN_CALIBRATION1.Tests
{
    [Collection("bench")]
    public class MainWindowTests
    {
        private static double Number(Session s, string box) => double.Parse(s.Text(box));

        [Fact]
        public void OpensWithPortsListedAndCalibrationLocked()
        {
            using (var s = new Session())
            {
                // The list matches SerialPort.GetPortNames() at the time of the call, and it
                // includes the bridge's link.
                Assert.Equal(SerialPort.GetPortNames(), s.Get<ComboBox>("cmbPort").Items.Cast<string>());
                Assert.Contains(Bench.Port, s.Get<ComboBox>("cmbPort").Items.Cast<string>());
                Assert.True(s.Get<Panel>("pnlMain").Visible);
                Assert.True(s.Get<Panel>("pnlTrace").Visible);
                Assert.False(s.Get<Panel>("pnlCal").Visible);
                Assert.False(s.Get<Panel>("pnlAcc").Visible);
                foreach (var name in new[] { "btnCal", "btnAccuracy", "groupBox1", "groupBox2", "groupBox3" })
                    Assert.False(s.Get<Control>(name).Enabled, name);
            }
        }

        [Fact]
        public void PresetAndOkUnlockAndCancelRelocks()
        {
            using (var s = new Session())
            {
                s.Click("radioButton2");
                // radioButton2 fills addresses 206 and 166 and load steps 0, 2, 4, 20 and 0, 20.
                // radioButton1 fills 194 and 172 and 0, 1, 2, 10 and 0, 10.
                Assert.Equal(new[] { "206", "166", "0", "2", "4", "20", "0", "20" },
                    new[] { "mcutext", "eepText", "IinLoad1", "IinLoad2", "IinLoad3", "IinLoad4", "IoutLoad1", "IoutLoad2" }.Select(s.Text));
                s.Connect("radioButton1");
                Assert.Equal(new[] { "194", "172", "0", "1", "2", "10", "0", "10" },
                    new[] { "mcutext", "eepText", "IinLoad1", "IinLoad2", "IinLoad3", "IinLoad4", "IoutLoad1", "IoutLoad2" }.Select(s.Text));
                Assert.Contains("COM port found", s.Trace);
                // A successful connection turns OK into Cancel, unlocks the calibration controls
                // and locks the address and preset controls. Pressing it again reverses all of
                // this.
                Assert.Equal("Cancel", s.Text("btnOK"));
                var unlocked = new[] { "btnCal", "btnAccuracy", "groupBox1", "groupBox2", "groupBox3" };
                Assert.All(unlocked, n => Assert.True(s.Get<Control>(n).Enabled, n));
                Assert.All(new[] { "mcutext", "eepText", "radioButton1", "radioButton2" }, n => Assert.False(s.Get<Control>(n).Enabled, n));

                s.Click("btnOK");
                Assert.Equal("OK", s.Text("btnOK"));
                Assert.All(unlocked, n => Assert.False(s.Get<Control>(n).Enabled, n));
                Assert.All(new[] { "mcutext", "eepText", "radioButton1", "radioButton2" }, n => Assert.True(s.Get<Control>(n).Enabled, n));
                Assert.Empty(s.Messages);
            }
        }

        [Fact]
        public void NonIntegerAddressIsRefused()
        {
            using (var s = new Session())
            {
                s.Get<ComboBox>("cmbPort").SelectedItem = Bench.Port;
                s.Type("mcutext", "c2");
                s.Type("eepText", "172");
                s.Click("btnOK");
                // The non-integer address gives two messages in this order, clears the box and
                // leaves everything locked.
                Assert.Equal(new[] { "Slave Addresses must be an Integer type", "Invalid Primary/Secondary Address" }, s.Messages);
                Assert.Equal("", s.Text("mcutext"));
                Assert.Equal("OK", s.Text("btnOK"));
                Assert.False(s.Get<Control>("btnCal").Enabled);

                s.Click("btnOK");
                // Pressing OK again with the box now empty still ends with the address message.
                Assert.Equal("Invalid Primary/Secondary Address", s.Messages.Last());
            }
        }

        [Fact]
        public void FailedPortProbeLetsAnotherPortBeChosen()
        {
            using (var s = new Session())
            {
                s.Click("radioButton1");
                // With no port selected the probe fails with a null reference, which is traced.
                // The button stays OK, so another port can be picked.
                s.Click("btnOK");
                Assert.Contains(s.Trace, line => line.EndsWith("Object reference not set to an instance of an object"));
                Assert.Equal("OK", s.Text("btnOK"));
                Assert.False(s.Get<Control>("groupBox1").Enabled);

                s.Get<ComboBox>("cmbPort").SelectedItem = Bench.Port;
                s.Click("btnOK");
                Assert.Equal("Cancel", s.Text("btnOK"));
                Assert.True(s.Get<Control>("btnCal").Enabled);
            }
        }

        [Fact]
        public void ReadEepromShowsTheStoredCoefficients()
        {
            using (var s = new Session())
            {
                s.Connect();
                s.Click("readEEP");
                Assert.Contains("EEPROM read successful", s.Trace);
                // Box 5 holds the constant term, box 4 the linear term, box 3 the square and box 2
                // the cube. Every other box shows "0".
                Assert.Equal(0.01, Number(s, "VinConsRead4"), 6);
                Assert.Equal(0.5, Number(s, "VinConsRead5"), 6);
                Assert.Equal(0.005, Number(s, "VoutConsRead4"), 6);
                Assert.Equal(1e-9, Number(s, "IinConsRead2"), 15);
                Assert.Equal(2e-6, Number(s, "IinConsRead3"), 12);
                Assert.Equal(0.004, Number(s, "IinConsRead4"), 6);
                Assert.Equal(-0.2, Number(s, "IinConsRead5"), 6);
                Assert.Equal(0.0125, Number(s, "IoutConsRead4"), 6);
                Assert.Equal(0.1, Number(s, "IoutConsRead5"), 6);
                Assert.All(new[] { "VinConsRead1", "VinConsRead2", "VinConsRead3", "IinConsRead1", "VoutConsRead1",
                    "VoutConsRead2", "VoutConsRead3", "VoutConsRead5", "IoutConsRead1", "IoutConsRead2", "IoutConsRead3" },
                    n => Assert.Equal("0", s.Text(n)));
            }
        }

        [Fact]
        public void ReadValuesReportsFromRawWordsAndCoefficients()
        {
            var reports = new[] { "Vin_rep", "Iin_rep", "Vout_rep", "Iout_rep" };
            using (var s = new Session())
            {
                // Before any OK there is no port: no readings are shown.
                s.Click("readValues");
                Assert.All(reports, n => Assert.Equal("", s.Text(n)));
                // Before a connection is made, the read adds nothing to the trace beyond its
                // single existing line.
                Assert.Single(s.Trace);
                s.Connect();
                s.Click("readValues");
                // Bench words 1200, 2100, 2400, 800.
                Assert.Equal(0.01 * 1200 + 0.5, Number(s, "Vin_rep"), 4);
                // 9.261 + 8.82 + 8.4 − 0.2 = 26.281. The Vin, Vout and Iout readings work out to
                // 12.5, 12 and 10.1.
                Assert.Equal(1e-9 * Math.Pow(2100, 3) + 2e-6 * Math.Pow(2100, 2) + 0.004 * 2100 - 0.2, Number(s, "Iin_rep"), 4);
                Assert.Equal(0.005 * 2400, Number(s, "Vout_rep"), 4);
                Assert.Equal(0.0125 * 800 + 0.1, Number(s, "Iout_rep"), 4);
                Assert.True(s.Get<Control>("readValues").Enabled);

                // No MCU at 150: the failed read is traced, the raw words are kept, no readings are shown.
                s.Click("btnOK");
                s.Type("mcutext", "150");
                s.Click("btnOK");
                s.Click("readValues");
                Assert.EndsWith("MCU read failed", s.Trace.Last());
                Assert.Equal(1200, s.Get<SDN.Calibration>("sdn").Vin_Raw);
                Assert.All(reports, n => Assert.Equal("", s.Text(n)));
            }
        }

        [Fact]
        public void DraggingTheMainPanelGoesThroughUser32()
        {
            using (var s = new Session())
            {
                s.Raise("pnlMain", "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                // The test only checks that the form is still open after the drag.
                Assert.False(s.Form.IsDisposed);
            }
        }

        [Fact]
        public void BackReturnsToTheMainPanelAndCloseAndExitCloseTheWindow()
        {
            using (var s = new Session())
            {
                s.Connect();
                s.Click("btnCal");
                Assert.True(s.Get<Panel>("pnlCal").Visible);
                Assert.False(s.Get<Panel>("pnlMain").Visible);
                // Back returns from pnlCal to pnlMain.
                s.Click("btnBack");
                Assert.True(s.Get<Panel>("pnlMain").Visible);
                Assert.False(s.Get<Panel>("pnlCal").Visible);
                s.Click("btnClose");
                // Close and Exit both dispose the form, and Session.Dispose then skips its own
                // Close.
                Assert.True(s.Form.IsDisposed);
            }
            using (var s = new Session())
            {
                s.Connect();
                s.Click("btnCal");
                s.Click("btnExit");
                Assert.True(s.Form.IsDisposed);
            }
        }
    }
}
