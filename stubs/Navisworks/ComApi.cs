// Stand-in for the Navisworks host (a CAD review program that can't be had here): the part of its
// COM API that the add-in walks for geometry. Arrays are one-based, as COM's are.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static InwOaPath ToInwOaPath(ModelItem item)
        {
            return new InwOaPath(item);
        }
    }
}

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public enum nwEVertexProperty
    {
        eNORMAL
    }

    public interface InwLTransform3f2
    {
    }

    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);

        void Line(InwSimpleVertex v1, InwSimpleVertex v2);

        void Point(InwSimpleVertex v1);

        void SnapPoint(InwSimpleVertex v1);
    }

    public class InwSimpleVertex
    {
        internal InwSimpleVertex(Array coord, Array normal, Array color)
        {
            this.coord = coord;
            this.normal = normal;
            this.color = color;
        }

        /// <summary>
        /// x, y, z.
        /// </summary>
        public object coord { get; private set; }

        /// <summary>
        /// x, y, z.
        /// </summary>
        public object normal { get; private set; }

        /// <summary>
        /// r, g, b, a in 0..1, or no element without a vertex colour.
        /// </summary>
        public object color { get; private set; }
    }

    /// <summary>
    /// The path from the model's root item down to an item.
    /// </summary>
    public class InwOaPath
    {
        private readonly ModelItem item;

        internal InwOaPath(ModelItem item)
        {
            this.item = item;
        }

        /// <summary>
        /// The child index at each level below the root item, led by the model's index when the
        /// document holds more than one model.
        /// </summary>
        public object ArrayData
        {
            get
            {
                List<int> indices = new List<int>();
                for (ModelItem i = item; i.Parent != null; i = i.Parent)
                {
                    indices.Insert(0, i.Index);
                }
                Document document = item.Model.Document;
                if (document.ModelCount > 1)
                    indices.Insert(0, document.IndexOf(item.Model));

                return ComArray.OneBased(indices.ToArray());
            }
        }

        /// <summary>
        /// The fragments, in document order, of every item that draws a shape this item draws:
        /// an item's own fragments, and those of the other instances of its shapes.
        /// </summary>
        public IEnumerable<InwOaFragment3> Fragments()
        {
            return item.Fragments.Select(f => f.Shape).Distinct()
                .SelectMany(s => s.Fragments)
                .OrderBy(f => f.Order)
                .ToList();
        }
    }

    /// <summary>
    /// Triangles drawn by one or more fragments.
    /// </summary>
    internal class Shape
    {
        internal readonly List<InwSimpleVertex[]> Triangles;
        /// <summary>
        /// The fragments that draw this shape, in document order.
        /// </summary>
        internal readonly List<InwOaFragment3> Fragments = new List<InwOaFragment3>();

        internal Shape(List<InwSimpleVertex[]> triangles)
        {
            Triangles = triangles;
        }
    }

    /// <summary>
    /// One drawing of a shape by an item, placed by its matrix.
    /// </summary>
    public class InwOaFragment3
    {
        private readonly ModelItem item;
        private readonly double[] matrix;

        internal InwOaFragment3(ModelItem item, Shape shape, double[] matrix, int order)
        {
            this.item = item;
            Shape = shape;
            this.matrix = matrix;
            Order = order;
        }

        internal Shape Shape { get; private set; }

        /// <summary>
        /// The position among the model's fragments, in document order.
        /// </summary>
        internal int Order { get; private set; }

        public InwOaPath path
        {
            get { return new InwOaPath(item); }
        }

        public object GetLocalToWorldMatrix()
        {
            return new LTransform(matrix);
        }

        /// <summary>
        /// Hands each triangle of the shape to the callback, untransformed.
        /// </summary>
        public void GenerateSimplePrimitives(nwEVertexProperty properties, InwSimplePrimitivesCB callback)
        {
            foreach (InwSimpleVertex[] t in Shape.Triangles)
            {
                callback.Triangle(t[0], t[1], t[2]);
            }
        }
    }

    internal class LTransform : InwLTransform3f3
    {
        private readonly double[] matrix;

        internal LTransform(double[] matrix)
        {
            this.matrix = matrix;
        }

        /// <summary>
        /// 16 numbers, row by row, translation in the 13th to 15th.
        /// </summary>
        public object Matrix
        {
            get { return ComArray.OneBased(matrix); }
        }
    }

    internal static class ComArray
    {
        internal static Array OneBased<T>(T[] values)
        {
            Array array = Array.CreateInstance(typeof(T), new[] { values.Length }, new[] { 1 });
            for (int i = 0; i < values.Length; i++)
            {
                array.SetValue(values[i], i + 1);
            }
            return array;
        }
    }
}
