/*
 * Runs the whole calibration through the form against the Bench bridge. Calibrate connects and
 * opens pnlCal. For each point it sets the bench's raw words, types the actual value and presses
 * the point button, and after each parameter it presses that parameter's get-constants button. The
 * tests then check the boxes on the main panel, the datalog file's layout and order, and the key
 * filter on the entry boxes. Bench is injected so that Calibrate can change the raw words before
 * every point.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SDN_CALIBRATION1.Tests
{
    [Collection("bench")]
    public class CalibrationTests
    {
        private readonly Bench bench;

        /// <summary>
        /// xunit passes in the "bench" collection's single Bench instance.
        /// </summary>
        public CalibrationTests(Bench bench) { this.bench = bench; }

        /// <summary>
        /// Y is a known cubic, so the four-point Iin fit has an exact answer. For example, Y(1000)
        /// = 1 − 2 + 10 + 0.5 = 9.5.
        /// </summary>
        private static double Y(double x) => 1e-9 * x * x * x - 2e-6 * x * x + 0.01 * x + 0.5;

        /// <summary>
        /// The whole calibration through the stand-in, the bench turned before each point; a live
        /// read between the Vin points must not leak into the second point's average.
        /// </summary>
        private Session Calibrate()
        {
            var s = new Session();
            s.Connect();
            s.Click("btnCal");
            // An empty actual value is refused and the point is not taken.
            s.Click("btnVinpt1");
            Assert.Equal("Input actual values", s.Messages.Last());
            // The refused point leaves point 2's entry locked.
            Assert.False(s.Get<Control>("pt2Vin").Enabled);
            void Point(string box, string actual, string button, int vin, int iin, int vout, int iout)
            {
                // The bench is set before the actual value is typed and the button pressed, so the
                // raw words the button takes are the ones meant for this point.
                bench.Set(vin, iin, vout, iout);
                s.Type(box, actual);
                s.Click(button);
            }
            Point("VinCal1", "10.5", "btnVinpt1", 1000, 0, 0, 0);
            s.Click("readValues");
            Point("VinCal2", "20.5", "btnVinpt2", 2000, 0, 0, 0);
            s.Click("getConsVin");
            for (int i = 1; i <= 4; i++)
                Point("IinCal" + i, Y(1000 * i).ToString("R"), "btnIinpt" + i, 0, 1000 * i, 0, 0);
            s.Click("getConsIin");
            // A single Vout point gives the gain 12 / 2400 = 0.005.
            Point("VoutCal1", "12", "btnVoutpt1", 0, 0, 2400, 0);
            s.Click("getConsVout");
            Point("IoutCal1", "0", "btnIoutpt1", 0, 0, 0, 100);
            // The Iout points (100, 0) and (900, 10) give a slope of 10 / 800 = 0.0125 and an
            // offset of −0.0125 × 100 = −1.25.
            Point("IoutCal2", "10", "btnIoutpt2", 0, 0, 0, 900);
            s.Click("getConsIout");
            // The bench goes back to its default words so that later readings use the values the
            // other tests expect.
            bench.Set(1200, 2100, 2400, 800);
            return s;
        }

        [Fact]
        public void CalibrationFitsEachParameterAndShowsItOnTheMainPanel()
        {
            using (var s = Calibrate())
            {
                Assert.True(s.Get<Panel>("pnlMain").Visible);
                Assert.False(s.Get<Panel>("pnlCal").Visible);
                Assert.Equal(new[] { "1000", "2000", "10.5", "20.5" }, new[] { "VinRaw1", "VinRaw2", "Vin1", "Vin2" }.Select(s.Text));
                Assert.Equal(new[] { "1000", "2000", "3000", "4000" }, new[] { "IinRaw1", "IinRaw2", "IinRaw3", "IinRaw4" }.Select(s.Text));
                Assert.Equal(new[] { "2400", "12", "100", "900", "0", "10" }, new[] { "VoutRaw1", "Vout1", "IoutRaw1", "IoutRaw2", "Iout1", "Iout2" }.Select(s.Text));
                double K(string box) => double.Parse(s.Text(box));
                // The box numbers run opposite to the constants: box 5 holds constant 0, box 4
                // constant 1, box 3 constant 2 and box 2 constant 3. For Vin this gives VinCons5 =
                // 0.5 and VinCons4 = 0.01.
                Assert.Equal(0.01, K("VinCons4"), 6);
                Assert.Equal(0.5, K("VinCons5"), 4);
                Assert.Equal(1e-9, K("IinCons2"), 12);
                Assert.Equal(-2e-6, K("IinCons3"), 9);
                Assert.Equal(0.01, K("IinCons4"), 6);
                Assert.Equal(0.5, K("IinCons5"), 3);
                Assert.Equal(0.005, K("VoutCons4"), 6);
                Assert.Equal(0, K("VoutCons5"));
                Assert.Equal(0.0125, K("IoutCons4"), 6);
                Assert.Equal(-1.25, K("IoutCons5"), 4);
                // Terms that a fit does not have show "0".
                Assert.All(new[] { "VinCons1", "VinCons2", "VinCons3", "IinCons1", "VoutCons1", "IoutCons1", "IoutCons3" },
                    n => Assert.Equal("0", s.Text(n)));
                Assert.Contains("Raw and Actual Values are recorded. Proceed to Calibration", s.Trace);
                Assert.Contains("Proceed Iin Calibration", s.Messages);
            }
        }

        [Fact]
        public void DatalogLinesCarryTheBoxesTheirLabelsName()
        {
            using (var s = Calibrate())
            {
                // Values are read first so that the "Actual reading" boxes have text to log.
                s.Click("readValues");
                var file = Path.GetTempFileName() + ".log";
                s.SaveAs = file;
                s.Click("saveDlog");
                var lines = File.ReadAllLines(file);
                File.Delete(file);
                Assert.Equal("Log Entry : ", lines[0]);
                var log = lines.Skip(2).ToArray();
                // There are 47 lines: Vin 1 + 4 + 5, Iin 1 + 8 + 5, Vout 1 + 2 + 5, Iout 1 + 4 +
                // 5, and the reading block 1 + 4.
                Assert.Equal(47, log.Length);
                string Expect(string label, string box) => label + "," + s.Text(box);
                // The labels ConstantA to ConstantE go with boxes Cons1 to Cons5.
                var cons = "ABCDE".Select((c, i) => "Constant" + c).ToArray();
                // The Iin labels repeat RawValue1, RawValue2, RawValue1, RawValue2 through (i − 1)
                // % 2 + 1, even though the boxes run from 1 to 4.
                var expected = new[] { "VinParamaters", Expect("RawValue1", "VinRaw1"), Expect("RawValue2", "VinRaw2"),
                        Expect("ActualValue1", "Vin1"), Expect("ActualValue2", "Vin2") }
                    .Concat(cons.Select((c, i) => Expect(c, "VinCons" + (i + 1))))
                    .Concat(new[] { "IinParamaters" })
                    .Concat(new[] { 1, 2, 3, 4 }.Select(i => Expect("RawValue" + ((i - 1) % 2 + 1), "IinRaw" + i)))
                    .Concat(new[] { 1, 2, 3, 4 }.Select(i => Expect("ActualValue" + ((i - 1) % 2 + 1), "Iin" + i)))
                    .Concat(cons.Select((c, i) => Expect(c, "IinCons" + (i + 1))))
                    .Concat(new[] { "VoutParamaters", Expect("RawValue1", "VoutRaw1"), Expect("ActualValue1", "Vout1") })
                    .Concat(cons.Select((c, i) => Expect(c, "VoutCons" + (i + 1))))
                    .Concat(new[] { "IoutParamaters", Expect("RawValue1", "IoutRaw1"), Expect("RawValue2", "IoutRaw2"),
                        Expect("ActualValue1", "Iout1"), Expect("ActualValue2", "Iout2") })
                    .Concat(cons.Select((c, i) => Expect(c, "IoutCons" + (i + 1))))
                    .Concat(new[] { "Actual reading", Expect("Vin", "Vin_rep"), Expect("Iin", "Iin_rep"), Expect("Vout", "Vout_rep"), Expect("Iout", "Iout_rep") });
                Assert.Equal(expected, log);
                Assert.Contains("Log was recorded to " + file, s.Trace);
            }
        }

        [Fact]
        public void EntryBoxesTakeDigitsAndOneDecimalPointOnly()
        {
            using (var s = new Session())
            {
                KeyPressEventArgs Press(string box, char key)
                {
                    var e = new KeyPressEventArgs(key);
                    s.Raise(box, "OnKeyPress", e);
                    return e;
                }
                // Digits and backspace pass without a message.
                Assert.False(Press("IoutCal2", '5').Handled);
                Assert.False(Press("IoutCal2", '\b').Handled);
                Assert.Empty(s.Messages);
                // A letter is swallowed and a message is shown.
                Assert.True(Press("VinCal1", 'a').Handled);
                Assert.Equal("Enter valid Numerical values only", s.Messages.Single());
                s.Type("VinCal1", "1.5");
                // A second decimal point in a box that already holds one is swallowed and also
                // shows a message, while the first decimal point in an empty box passes. That
                // makes two messages in total.
                Assert.True(Press("VinCal1", '.').Handled);
                Assert.False(Press("VinCal2", '.').Handled);
                Assert.Equal(2, s.Messages.Count);
            }
        }
    }
}
