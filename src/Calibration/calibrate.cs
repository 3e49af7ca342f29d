using System;

namespace Calibration
{
    /// <summary>
    /// Fits the calibration points of one parameter. n points since clearValues give the
    /// polynomial of degree n-1 through them; a single point gives a gain through zero.
    /// Constant i is the coefficient of raw to the power i.
    /// </summary>
    public class calibrate
    {
        private const int MAX_POINTS = 5;

        private int prm;
        private double[] raw = new double[MAX_POINTS];
        private double[] actual = new double[MAX_POINTS];
        private bool[] filled = new bool[MAX_POINTS];
        private float[] constants = new float[MAX_POINTS];

        public void clearValues()
        {
            Array.Clear(raw, 0, MAX_POINTS);
            Array.Clear(actual, 0, MAX_POINTS);
            Array.Clear(filled, 0, MAX_POINTS);
            Array.Clear(constants, 0, MAX_POINTS);
        }

        public int setPrm(int p)
        {
            prm = p;
            return 1;
        }

        /// <summary>
        /// Stores point number cnt (1-based): x is the raw value, y the actual one.
        /// </summary>
        public int setValues(double x, double y, int cnt)
        {
            if (cnt < 1 || cnt > MAX_POINTS)
                return 0;
            raw[cnt - 1] = x;
            actual[cnt - 1] = y;
            filled[cnt - 1] = true;
            return 1;
        }

        public int calcConstant()
        {
            double[] xs = new double[MAX_POINTS];
            double[] ys = new double[MAX_POINTS];
            int n = 0;
            for (int i = 0; i < MAX_POINTS; i++)
            {
                if (filled[i])
                {
                    xs[n] = raw[i];
                    ys[n] = actual[i];
                    n++;
                }
            }
            Array.Clear(constants, 0, MAX_POINTS);
            if (n == 0)
                return 0;
            if (n == 1)
            {
                if (xs[0] == 0)
                    return 0;
                constants[1] = (float)(ys[0] / xs[0]);
                return 1;
            }

            // Vandermonde system a[r][c] = x_r^c, solved by Gaussian elimination with partial pivoting.
            double[,] a = new double[n, n + 1];
            for (int r = 0; r < n; r++)
            {
                for (int c = 0; c < n; c++)
                    a[r, c] = Math.Pow(xs[r], c);
                a[r, n] = ys[r];
            }
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                        pivot = r;
                if (a[pivot, col] == 0)
                    return 0;
                for (int c = 0; c <= n; c++)
                {
                    double t = a[col, c];
                    a[col, c] = a[pivot, c];
                    a[pivot, c] = t;
                }
                for (int r = 0; r < n; r++)
                {
                    if (r == col)
                        continue;
                    double f = a[r, col] / a[col, col];
                    for (int c = col; c <= n; c++)
                        a[r, c] -= f * a[col, c];
                }
            }
            for (int i = 0; i < n; i++)
                constants[i] = (float)(a[i, n] / a[i, i]);
            return 1;
        }

        /// <summary>
        /// Coefficient of raw to the power i, 0 where the fit has no such term.
        /// </summary>
        public float getConstantValues(int i)
        {
            return constants[i];
        }
    }
}
