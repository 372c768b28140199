// Replaces the exporter library (which can't be had here): the matrix and vector types that the
// add-in hands to it. Row-vector convention: a point is multiplied on the left, translation in
// M41..M43.
namespace VEOModelExporter_Cs
{
    public struct Matrix
    {
        public double M11, M12, M13, M14;
        public double M21, M22, M23, M24;
        public double M31, M32, M33, M34;
        public double M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { return new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 }; }
        }

        public static Matrix Transpose(Matrix m)
        {
            double[] a = m.ToArray();
            double[] t = new double[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    t[c * 4 + r] = a[r * 4 + c];
                }
            }
            return fromArray(t);
        }

        /// <summary>
        /// The general inverse, by Gauss-Jordan elimination with partial pivoting.
        /// </summary>
        public static Matrix Invert(Matrix m)
        {
            double[] a = m.ToArray();
            double[] inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < 4; r++)
                {
                    if (System.Math.Abs(a[r * 4 + c]) > System.Math.Abs(a[pivot * 4 + c]))
                        pivot = r;
                }
                for (int k = 0; k < 4; k++)
                {
                    swap(a, pivot * 4 + k, c * 4 + k);
                    swap(inv, pivot * 4 + k, c * 4 + k);
                }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++)
                {
                    a[c * 4 + k] /= d;
                    inv[c * 4 + k] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    double f = a[r * 4 + c];
                    if (r == c || f == 0)
                        continue;
                    for (int k = 0; k < 4; k++)
                    {
                        a[r * 4 + k] -= f * a[c * 4 + k];
                        inv[r * 4 + k] -= f * inv[c * 4 + k];
                    }
                }
            }
            return fromArray(inv);
        }

        /// <summary>
        /// The 16 elements, row by row.
        /// </summary>
        internal double[] ToArray()
        {
            return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }

        private static Matrix fromArray(double[] a)
        {
            return new Matrix
            {
                M11 = a[0], M12 = a[1], M13 = a[2], M14 = a[3],
                M21 = a[4], M22 = a[5], M23 = a[6], M24 = a[7],
                M31 = a[8], M32 = a[9], M33 = a[10], M34 = a[11],
                M41 = a[12], M42 = a[13], M43 = a[14], M44 = a[15]
            };
        }

        private static void swap(double[] a, int i, int j)
        {
            double t = a[i];
            a[i] = a[j];
            a[j] = t;
        }
    }

    public struct Vector3
    {
        public double X, Y, Z;

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// The point times the matrix, translation included.
        /// </summary>
        public static Vector3 Transform(Vector3 v, Matrix m)
        {
            return new Vector3(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
        }
    }
}
