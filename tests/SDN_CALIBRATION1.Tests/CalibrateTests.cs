/*
 * Checks calibrate on its own, with no bench. Fit clears it, sets parameter 1, stores the pairs as
 * points 1, 2, … and returns all five constants. Tests cover one point (a gain), two points (a
 * line) and four points (a cubic), then the cases where setValues or calcConstant return 0.
 */
using Xunit;

namespace SDN_CALIBRATION1.Tests
{
    public class CalibrateTests
    {
        /// <summary>
        /// Fit takes the pairs flattened as x1, y1, x2, y2, and so on. Integer division drops an
        /// odd last value.
        /// </summary>
        private static float[] Fit(params double[] points)
        {
            var c = new global::Calibration.calibrate();
            c.clearValues();
            Assert.Equal(1, c.setPrm(1));
            for (int i = 0; i < points.Length / 2; i++)
                Assert.Equal(1, c.setValues(points[2 * i], points[2 * i + 1], i + 1));
            Assert.Equal(1, c.calcConstant());
            return new[] { c.getConstantValues(0), c.getConstantValues(1), c.getConstantValues(2), c.getConstantValues(3), c.getConstantValues(4) };
        }

        [Fact]
        public void OnePointGivesAGainThroughZero()
        {
            // A single point gives the gain 12 / 2400 = 0.005 in constant 1, and every other
            // constant is 0.
            Assert.Equal(new float[] { 0, 0.005f, 0, 0, 0 }, Fit(2400, 12));
        }

        [Fact]
        public void TwoPointsGiveGainAndOffset()
        {
            var k = Fit(1000, 10.5, 2000, 20.5);
            // The slope is (20.5 − 10.5) / (2000 − 1000) = 0.01, and the offset is 10.5 − 0.01 ×
            // 1000 = 0.5.
            Assert.Equal(0.5, k[0], 4);
            Assert.Equal(0.01, k[1], 6);
            Assert.Equal(new float[] { 0, 0, 0 }, new[] { k[2], k[3], k[4] });
        }

        [Fact]
        public void FourPointsGiveTheCubicThroughThem()
        {
            double Y(double x) => 1e-9 * x * x * x - 2e-6 * x * x + 0.01 * x + 0.5;
            var k = Fit(1000, Y(1000), 2000, Y(2000), 3000, Y(3000), 4000, Y(4000));
            // The constants are floats, with about seven significant digits, so each tolerance is
            // set by the size of the coefficient it checks.
            Assert.Equal(0.5, k[0], 3);
            Assert.Equal(0.01, k[1], 6);
            Assert.Equal(-2e-6, k[2], 9);
            Assert.Equal(1e-9, k[3], 12);
            Assert.Equal(0, k[4]);
        }

        [Fact]
        public void BadPointNumberOrUnsolvableFitReturnsZero()
        {
            var c = new global::Calibration.calibrate();
            // Point numbers 0 and 6 fall outside 1 to 5 and are refused, and no points at all
            // gives no fit.
            Assert.Equal(0, c.setValues(1, 1, 0));
            Assert.Equal(0, c.setValues(1, 1, 6));
            Assert.Equal(0, c.calcConstant());
            c.setValues(1000, 10, 1);
            c.setValues(1000, 12, 2);
            // Two points with the same raw value make the second pivot column zero, so the
            // elimination stops and returns 0.
            Assert.Equal(0, c.calcConstant());
            c.clearValues();
            c.setValues(0, 5, 1);
            // A single point at raw 0 has no gain to divide out.
            Assert.Equal(0, c.calcConstant());
        }
    }
}
