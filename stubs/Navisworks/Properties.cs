// Stand-in for the Navisworks host (a CAD review program that can't be had here): an item's
// property categories and their typed values, as read from a model file.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Navisworks.Api
{
    /// <summary>
    /// Navisworks' real PropertyCategory also has an internal Name beside DisplayName. This stub
    /// keeps only the display name.
    /// </summary>
    public class PropertyCategory
    {
        internal PropertyCategory(string displayName, IEnumerable<DataProperty> properties)
        {
            DisplayName = displayName;
            Properties = properties;
        }

        public string DisplayName { get; private set; }

        public IEnumerable<DataProperty> Properties { get; private set; }
    }

    /// <summary>
    /// The real DataProperty also carries an internal Name, which this stub leaves out.
    /// </summary>
    public class DataProperty
    {
        internal DataProperty(string displayName, VariantData value)
        {
            DisplayName = displayName;
            Value = value;
        }

        public string DisplayName { get; private set; }

        public VariantData Value { get; private set; }
    }

    /// <summary>
    /// Unlike Navisworks' VariantData, this stub has no public DataType. Its kind shows only
    /// through the Is properties.
    /// </summary>
    public class VariantData
    {
        private enum Kind
        {
            None,
            DisplayString,
            Double,
            DoubleLength,
            DoubleArea,
            DoubleVolume,
            DoubleAngle,
            IdentifierString,
            Boolean,
            DateTime,
            Int32,
            NamedConstant,
            Point2D,
            Point3D
        }

        private readonly Kind kind;
        private readonly object value;

        private VariantData(Kind kind, object value)
        {
            this.kind = kind;
            this.value = value;
        }

        /// <summary>
        /// Reads a value of the named kind (e.g. "DoubleLength") from its text; empty text is an
        /// empty value, of no kind.
        /// </summary>
        internal static VariantData Parse(string kindName, string text)
        {
            if (text.Length == 0)
                return new VariantData(Kind.None, null);

            Kind kind = (Kind)Enum.Parse(typeof(Kind), kindName);
            CultureInfo invariant = CultureInfo.InvariantCulture;
            object value;
            switch (kind)
            {
                case Kind.Double:
                case Kind.DoubleLength:
                case Kind.DoubleArea:
                case Kind.DoubleVolume:
                case Kind.DoubleAngle:
                    value = double.Parse(text, invariant);
                    break;
                case Kind.Boolean:
                    value = bool.Parse(text);
                    break;
                case Kind.DateTime:
                    value = System.DateTime.Parse(text, invariant);
                    break;
                case Kind.Int32:
                    value = int.Parse(text, invariant);
                    break;
                case Kind.NamedConstant:
                    value = new NamedConstant(text);
                    break;
                case Kind.Point2D:
                    double[] xy = Document.ParseNumbers(text);
                    value = new Point2D(xy[0], xy[1]);
                    break;
                case Kind.Point3D:
                    double[] xyz = Document.ParseNumbers(text);
                    value = new Point3D(xyz[0], xyz[1], xyz[2]);
                    break;
                default:
                    value = text;
                    break;
            }
            return new VariantData(kind, value);
        }

        public bool IsDisplayString { get { return kind == Kind.DisplayString; } }

        public bool IsDoubleLength { get { return kind == Kind.DoubleLength; } }

        public bool IsDoubleArea { get { return kind == Kind.DoubleArea; } }

        public bool IsDoubleVolume { get { return kind == Kind.DoubleVolume; } }

        public bool IsDoubleAngle { get { return kind == Kind.DoubleAngle; } }

        /// <summary>
        /// True for every kind of double.
        /// </summary>
        public bool IsAnyDouble { get { return value is double; } }

        public bool IsIdentifierString { get { return kind == Kind.IdentifierString; } }

        public bool IsBoolean { get { return kind == Kind.Boolean; } }

        public bool IsDateTime { get { return kind == Kind.DateTime; } }

        public bool IsInt32 { get { return kind == Kind.Int32; } }

        public bool IsNamedConstant { get { return kind == Kind.NamedConstant; } }

        public bool IsPoint2D { get { return kind == Kind.Point2D; } }

        public bool IsPoint3D { get { return kind == Kind.Point3D; } }

        public string ToDisplayString() { return (string)value; }

        public double ToDoubleLength() { return (double)value; }

        public double ToDoubleArea() { return (double)value; }

        public double ToDoubleVolume() { return (double)value; }

        public double ToDoubleAngle() { return (double)value; }

        public double ToAnyDouble() { return (double)value; }

        public string ToIdentifierString() { return (string)value; }

        public bool ToBoolean() { return (bool)value; }

        public DateTime ToDateTime() { return (DateTime)value; }

        public int ToInt32() { return (int)value; }

        public NamedConstant ToNamedConstant() { return (NamedConstant)value; }

        public Point2D ToPoint2D() { return (Point2D)value; }

        public Point3D ToPoint3D() { return (Point3D)value; }
    }

    public class NamedConstant
    {
        private readonly string displayName;

        internal NamedConstant(string displayName)
        {
            this.displayName = displayName;
        }

        public override string ToString()
        {
            return displayName;
        }
    }

    /// <summary>
    /// The real Point2D exposes X and Y. This stub keeps them private and offers only ToString.
    /// </summary>
    public class Point2D
    {
        private readonly double x, y;

        internal Point2D(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ")";
        }
    }

    /// <summary>
    /// The real Point3D exposes X, Y and Z. This stub keeps them private and offers only ToString.
    /// </summary>
    public class Point3D
    {
        private readonly double x, y, z;

        internal Point3D(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }
}
