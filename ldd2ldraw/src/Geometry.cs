using System;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

#region class Vector
namespace ldd2ldraw
{
    public class Vector
    {
        public double x, y, z;

        public Vector(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public void Add(Vector v)
        {
            this.x += v.x;
            this.y += v.y;
            this.z += v.z;
        }

        public static Vector operator -(Vector a, Vector b)
        {
            return new Vector(a.x - b.x, a.y - b.y, a.z - b.z);
        }
        public static Vector operator +(Vector a, Vector b)
        {
            return new Vector(a.x + b.x, a.y + b.y, a.z + b.z);
        }
        public static Vector operator /(Vector a, double x)
        {
            return new Vector(a.x / x, a.y / x, a.z / x);
        }
        public static Vector operator *(Vector a, double x)
        {
            return new Vector(a.x * x, a.y * x, a.z * x);
        }
        public static Vector KreuzProdukt(Vector a, Vector b)
        {
            return new Vector(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
        public static double SkalarProdukt(Vector a, Vector b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }
        /// <summary>
        /// Unsigned angle in radians between unit vectors; a dot product just outside [-1, 1] from
        /// rounding error is clamped, e.g. 1.0000001 gives 0 instead of NaN from Acos.
        /// </summary>
        public static double Angle(Vector a, Vector b)
        {
            double skalar2 = SkalarProdukt(a, b);
            if (skalar2 > 1) // Fehlerkontrolle.
                return 0.0;
            else if (skalar2 < -1)
                return Math.PI;
            else
                return Math.Acos(skalar2);
        }
        /// <summary>
        /// Signed angle from a to b around axis v: rotates a by the unsigned angle about v and
        /// checks whether the result matches b to 2 decimals; if not, the rotation went the other
        /// way and the angle is negated. Both vectors are expected to be unit length.
        /// </summary>
        public static double Angle(Vector a, Vector b,Vector v)
        {
            double skalar2 = SkalarProdukt(a, b);
            if (skalar2 > 1) // Fehlerkontrolle.
                skalar2 = 0.0;
            else if (skalar2 < -1)
                skalar2 = Math.PI;
            else
                skalar2=Math.Acos(skalar2);
            Matrix m = new Matrix(v.x, v.y, v.z, skalar2);
            if (b.IsEqual(m.Mul(a), 2))
                return skalar2;
            else
                return -skalar2;
        }
        public string ToString(int digits)
        {
            return Math.Round(x,digits) + " " + Math.Round(y, digits) + " " + Math.Round(z, digits);
        }
        /// <summary>
        /// Exact floating-point comparison; values differing by rounding noise are unequal.
        /// </summary>
        public bool IsEqual(Vector vector)
        {
            if (this.x == vector.x && this.y == vector.y && this.z == vector.z)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Compares with each component rounded to i decimals, so values within rounding distance
        /// count as equal; also echoes both vectors to the console on every call.
        /// </summary>
        public bool IsEqual(Vector v,int i)
        {
            Console.WriteLine(ToString(i) + "=?=" + v.ToString(i));
            if (Math.Round(this.x, i) == Math.Round(v.x, i) && Math.Round(this.y, i) == Math.Round(v.y, i) && Math.Round(this.z, i) == Math.Round(v.z, i))
                return true;
            else
                return false;
        }

        /// <summary>
        /// True when each rounded component has the same sign; a component that rounds to 0 only
        /// matches another 0.
        /// </summary>
        public bool IsSignEqual(Vector v,int i)
        {
            bool x = (Math.Sign(Math.Round(this.x, i)) == Math.Sign(Math.Round(v.x, i)));
            bool y = (Math.Sign(Math.Round(this.y, i)) == Math.Sign(Math.Round(v.y, i)));
            bool z = (Math.Sign(Math.Round(this.z, i)) == Math.Sign(Math.Round(v.z, i)));
            if (x && y && z)
                return true;
            else
                return false;
        }
    }
    #endregion

    #region class GroupRef
    

    public class GroupRef
    {
        private Vector t;
        private Vector a;
        private Vector z;
        private Vector y;
        private string group;
        
        public Vector T { get { return t; } set { t = value; } }
        public Vector A { get { return a; } set { a = value; } }
        public Vector Z { get { return z; } set { z = value; } }
        public Vector Y { get { return y; } set { y = value; } }
        public string Group { get { return group; } set { group = value; } }
    }
    #endregion
    #region class Decoration
    public class Decoration
    {

    }
    #endregion
    #region class Transformation
    public class Transformation
    {
        public Vector vector;
        public Matrix matrix;

        public Transformation(double tx, double ty, double tz, double ax, double ay, double az, double angle)
        {
            vector = new Vector(tx, ty, tz);
            matrix = new Matrix(ax, ay, az, angle);
        }
        public Transformation(Vector vector,Matrix matrix)
        {
            this.vector = vector;
            this.matrix = matrix;
        }

        public bool IsEqual(Transformation transformation)
        {
            if (this.vector.IsEqual(transformation.vector) && this.matrix.IsEqual(transformation.matrix))
                return true;
            else
                return false;
        }

        public string ToString(int digits)
        {
            return this.vector.ToString(digits) + " " + this.matrix.ToString(digits);
        }
    }
    #endregion
    #region class Matrix
    public class Matrix
    {

        public double[,] b = new double[3, 3];

        public Matrix()
        {
            Fill(1.0, 0.0, 0.0, 0.0, 1, 0.0, 0.0, 0.0, 1);
        }
        /// <summary>
        /// Rodrigues rotation about axis (ax, ay, az) by angle in radians; the axis is assumed unit
        /// length. Sin and cos are rounded to 4 places so quarter turns give exact 0 and ±1
        /// entries, e.g. angle π/2 yields cos 0 rather than about 6e-17.
        /// </summary>
        public Matrix(double ax, double ay, double az, double angle)
        {
            double sin = Math.Round(Math.Sin(angle), 4);
            // o is the 1 - cos factor of the Rodrigues formula.
            double cos = Math.Round(Math.Cos(angle),4);
            double o = 1 - cos;

            Fill(cos + ax * ax * o, ax * ay * o - az * sin, ax * az * o + ay * sin,
                ay * ax * o + az * sin, cos + ay * ay * o, ay * az * o - ax * sin,
                az * ax * o - ay * sin, az * ay * o + ax * sin, cos + az * az * o);
        }

        public Matrix(double a11, double a21, double a31,
                      double a12, double a22, double a32,
                      double a13, double a23, double a33)
        {
            Fill(a11, a21, a31, a12, a22, a32, a13, a23, a33);
        }

        /// <summary>
        /// Arguments arrive row by row but are stored with the first index as column, so a21 lands
        /// in b[1,0]; Mul(Vector) and ToString read b[0,*] as the first output row, which makes
        /// b[c,r] the layout throughout.
        /// </summary>
        void Fill(double a11, double a21, double a31,
                  double a12, double a22, double a32,
                  double a13, double a23, double a33)
        {
            b[0, 0] = a11;
            b[1, 0] = a21;
            b[2, 0] = a31;
            b[0, 1] = a12;
            b[1, 1] = a22;
            b[2, 1] = a32;
            b[0, 2] = a13;
            b[1, 2] = a23;
            b[2, 2] = a33;
        }

        /// <summary>
        /// Replaces this matrix in place with the product combining n and the current matrix,
        /// m[i,j] = sum over k of b[k,j]*n.b[i,k]; a fresh array is built so earlier entries are
        /// not overwritten mid-loop.
        /// </summary>
        public void Mul(Matrix n)
        {
            double[,] m = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++)
                    {
                        m[i, j] += b[k, j] * n.b[i, k];
                    }
            b = m;
        }
        public Vector Mul(Vector v)
        {
            return new Vector(b[0, 0] * v.x + b[0, 1] * v.y + b[0, 2] * v.z,
                              b[1, 0] * v.x + b[1, 1] * v.y + b[1, 2] * v.z,
                              b[2, 0] * v.x + b[2, 1] * v.y + b[2, 2] * v.z);
        }

        public string ToString(int digits)
        {
            return Math.Round(b[0, 0], digits) + " " + Math.Round(b[0, 1], digits) + " " + Math.Round(b[0, 2], digits) + " " + Math.Round(b[1, 0], digits) + " " + Math.Round(b[1, 1], digits) + " " + Math.Round(b[1, 2], digits) + " " + Math.Round(b[2, 0], digits) + " " + Math.Round(b[2, 1], digits) + " " + Math.Round(b[2, 2], digits);

        }
        public bool IsEqual(Matrix matrix)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int k = 0; k < 3; k++)
                {
                    if (this.b[i, k] != matrix.b[i, k])
                        return false;
                }
            }
            return true;
        }
        #region Lineare Gleichungen lösen.
        /// <summary>
        /// Partial pivoting for column i: finds the row at or below i with the largest absolute
        /// entry and swaps whole rows (4 columns) with row i. Returns the new pivot row, or -(i+1)
        /// when the column is all zero, so a negative result means singular.
        /// </summary>
        static int Lgl_Pivot(double[,] a, int i)
        {
            int n = 3;
            int m = 4;
            int imax = i;
            double curr = Math.Abs(a[i, i]);
            for (int j = i + 1; j < n; j++)
            {
                if (curr < Math.Abs(a[j, i]))
                {
                    imax = j;
                    curr = Math.Abs(a[j, i]);
                }
            }
            if (curr == 0)
                return -(i + 1);
            if (imax != i)
            {
                //exchange(i,imax)
                int j = 0;
                while (j < m)
                {
                    curr = a[imax, j];
                    a[imax, j] = a[i, j];
                    a[i, j] = curr;
                    j = j + 1;
                }
                i = imax;
            }
            return i;
        }



        public static void Lgl_V_Elim(double[,] a)
        {
            int n = 3;
            // Forward substitution on the augmented 3x4 system: column m-1 holds the right-hand side.
            int m = 4;
            double df;
            int i = 1;
            while (i < n)
            {
                df = a[i, m - 1];
                for (int j = 0; j < i; j++)
                {
                    df -= (a[i, j] * a[j, m - 1]);
                }
                a[i, m - 1] = df;
                i++;
            }
        }

        /// <summary>
        /// Back substitution on the augmented 3x4 system using a[i, m-1] as the right-hand side;
        /// fills x from the last row up. Returns -(i+1) on a zero diagonal before dividing, otherwise 0.
        /// </summary>
        public static int Lgl_R_Elim(double[,] a, double[] x)
        {
            int n = 3;
            int m = 4;
            double s;
            for (int i = n - 1; i >= 0; i--)
            {
                s = a[i, m - 1];
                for (int j = n - 1; j > i; j--)
                    s -= (a[i, j] * x[j]);
                if (a[i, i] == 0)
                    return -(i + 1);
                x[i] = s / a[i, i];
            }
            return 0;
        }

        /// <summary>
        /// In-place elimination of a 3x3 matrix storing each factor s in the eliminated slot; a
        /// zero pivot triggers a row swap, and a non-positive pivot result stops with that code, so
        /// callers must treat 0 from the pivot of row 0 like a failure code.
        /// </summary>
        public static int LR(double[,] a)
        {
            int n = 3;
            int m = 3;
            int ip;
            double s;
            for (int i = 0; i < n; i++)
            {
                if (a[i, i] == 0)
                {
                    ip = Lgl_Pivot(a, i);
                    if (ip <= 0)
                        return ip;
                }
                for (int j = i + 1; j < n; j++)
                {
                    if (a[i, j] == 0)
                        continue;
                    s = a[i, j] / a[i, i];
                    a[i, j] = s;
                    for (int k = i + 1; k < n; k++)
                        a[k, j] = a[k, j] - s * a[k, i];

                }
            }
            return 0;
        }
        #endregion

        #region Berechnung aus Transformationsmatrix

        public double Trace()
        {
            return (b[0, 0] + b[1, 1] + b[2, 2]);
        }

        /// <summary>
        /// Builds the matrix from b with the storage order swapped, i.e. the transpose; this equals
        /// the inverse only for pure rotation matrices.
        /// </summary>
        public Matrix Inverse()
        {
            return new Matrix(b[0, 0], b[0, 1], b[0, 2], b[1, 0], b[1, 1], b[1, 2], b[2, 0], b[2, 1], b[2, 2]);
        }

        /// <summary>
        /// Euler angle in degrees. When the first-row entries are both exactly zero the matrix is a
        /// ±90° Y turn (gimbal lock) and the X and Z parts cannot be separated, so the whole
        /// remaining rotation is put into X and Z returns 0.
        /// </summary>
        public double GetAngleX()
        {
            if (b[0, 0].Equals(0.0) && b[0, 1].Equals(0.0)) //skip n/0
                return (Math.Sign(b[0, 2]) * Math.Atan2(b[1, 0], b[1, 1]) / Math.PI * 180);
            return (-Math.Atan2(b[1, 2], b[2, 2]) / Math.PI * 180);

        }
        public double GetAngleY()
        {
            if (b[0, 0].Equals(0.0) && b[0, 1].Equals(0.0)) {
                // Gimbal lock case: the hypotenuse below would be 0, so the sign of b[0,2] alone
                // picks -90 or +90, as atan2(-b[0,2], 0) does.
                if (b[0, 2] > 0) //atan2(a,0)=±90°
                    return -90.0;
                else
                    return 90.0;
            }
            return (Math.Atan2(-b[0, 2], Math.Sqrt(b[0, 0] * b[0, 0] + b[0, 1] * b[0, 1])) / Math.PI * 180);

        }
        public double GetAngleZ()
        {
            if (b[0, 0].Equals(0.0) && b[0, 1].Equals(0.0)) //skip n/0
                return 0.0;
            return (-Math.Atan2(b[0, 1], b[0, 0]) / Math.PI * 180);
        }
        #endregion
    }
    #endregion
    #region class Brick
    public class Brick
    {
        
        public string name, color;

        public Transformation trans;

        /// <summary>
        /// Starts at the origin with the Rodrigues matrix for a zero axis and zero angle, which is
        /// the identity.
        /// </summary>
        public Brick(string name, string color)
        {
            this.name = name;
            this.color = color;
            this.trans = new Transformation(0, 0, 0, 0, 0, 0, 0);
        }

        public Brick(string name, string color, Transformation t)
        {
            this.name = name;
            this.color = color;
            this.trans = t;
        }

        /// <summary>
        /// Shifts the position in place; the Vector object held by trans is mutated, so anything
        /// sharing it sees the change.
        /// </summary>
        public void transform(Vector v)
        {
            this.trans.vector.Add(v);
        }

        public void rotate(Matrix m)
        {
            // Composes m into the brick's current rotation in place.
            this.trans.matrix.Mul(m);
        }

        public string ToString(int digits)
        {
            // Emits an LDraw type-1 line: 1, colour, x y z position, then the nine matrix entries
            // row by row, then the part name.
            return "1 " + color + " " + trans.vector.ToString(digits) + " " + trans.matrix.ToString(digits) + " " + name;
        }
    }


    #endregion
}
