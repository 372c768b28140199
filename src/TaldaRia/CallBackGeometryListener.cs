/*
 * Receives triangles from the Navisworks COM geometry callback and writes them into exporter
 * meshes, one mesh per vertex colour. Triangle converts each vertex colour and then looks up or
 * creates a mesh Guid in the color2mesh dictionary that the caller supplies. It transforms
 * positions by vertTrans and normals by normTrans, then adds vertices, normals and the triangle to
 * the exporter. SetVertTransform must run before the triangles it should affect; until then both
 * matrices are identity. Line, Point and SnapPoint ignore their input.
 */
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections.Generic;
using System.Drawing;
using VEOModelExporter_Cs;

namespace TaldaRia
{
    internal class CallBackGeometryListener : InwSimplePrimitivesCB
    {
        private VEOModelExporter exporter;

        private Guid primaryMeshId;
        /// <summary>
        /// Triangle adds each new colour to this map. The first colour added to an empty map takes
        /// primaryMeshId.
        /// </summary>
        private Dictionary<Color, Guid> color2mesh;

        private Matrix vertTrans = Matrix.Identity;
        private Matrix normTrans = Matrix.Identity;

        public CallBackGeometryListener(VEOModelExporter exporter, Guid meshId, Dictionary<Color, Guid> color2mesh)
        {
            this.exporter = exporter;
            primaryMeshId = meshId;
            this.color2mesh = color2mesh;
        }

        public void SetVertTransform(Matrix trans)
        {
            vertTrans = trans;
            var tmpTrans = trans;
            // Zeroing the fourth row removes the translation, because normals are directions. The
            // inverse transpose keeps normals perpendicular to surfaces under non-uniform scaling:
            // scaling X by 2 scales a normal's X by 0.5.
            tmpTrans.M41 = tmpTrans.M42 = tmpTrans.M43 = 0;
            normTrans = Matrix.Transpose(Matrix.Invert(tmpTrans));
        }

        public void Line(InwSimpleVertex v1, InwSimpleVertex v2)
        {
        }

        public void Point(InwSimpleVertex v1)
        {
        }

        public void SnapPoint(InwSimpleVertex v1)
        {
        }

        /// <summary>
        /// Reads a COM colour array of three or four components in 0..1, with alpha defaulting to
        /// 1. It returns Color.Empty for a wrong rank, fewer than three elements or any component
        /// out of range. Example: (0.5, 0.25, 1) scales to 127.5, 63.75 and 255, which round to
        /// ARGB (255, 128, 64, 255).
        /// </summary>
        private Color toColor (Object c)
        {
            var arr = (Array)c;
            if (arr.Rank != 1 || arr.Length < 3)
            {
                return Color.Empty;
            }
            // Indexing from the lower bound reads zero-based and one-based arrays alike.
            int low = arr.GetLowerBound(0);
            double r = Convert.ToDouble(arr.GetValue(low));
            double g = Convert.ToDouble(arr.GetValue(low + 1));
            double b = Convert.ToDouble(arr.GetValue(low + 2));
            double a = arr.Length == 4 ? Convert.ToDouble(arr.GetValue(low + 3)) : 1.0;
            if (r < 0 || r > 1 || g < 0 || g > 1 || b < 0 || b > 1 || a < 0 || a > 1)
            {
                return Color.Empty;
            }
            return Color.FromArgb((int)Math.Round(a * 255), (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            var clr1 = toColor(v1.color);
            var clr2 = toColor(v2.color);
            var clr3 = toColor(v3.color);

            // If any vertex colour is missing or invalid, the triangle goes to the Color.Empty
            // mesh. If all three colours are valid but differ, the method returns without adding
            // the triangle.
            if (clr1.IsEmpty || clr2.IsEmpty || clr3.IsEmpty)
            {
                //Color using face color
                clr1 = Color.Empty;
            }
            else if (!clr1.Equals(clr2) || !clr1.Equals(clr3))
            {
                return;
            }

            Guid m;
            if (!color2mesh.TryGetValue(clr1, out m))
            {
                // A colour other than the first gets a Guid that MakeGuidFromText derives from the
                // primary id text plus the colour text.
                if (color2mesh.Count == 0)
                {
                    m = primaryMeshId;
                }
                else
                {
                    m = exporter.MakeGuidFromText(primaryMeshId.ToString() + clr1.ToString());
                }
                color2mesh.Add(clr1, m);
            }

            // Unlike toColor, these reads use fixed indices 1 to 3, so each coordinate and normal
            // array needs those indices present.
            var v1coord = (Array)v1.coord;
            var v2coord = (Array)v2.coord;
            var v3coord = (Array)v3.coord;
            var p1 = new Vector3(Convert.ToDouble(v1coord.GetValue(1)), Convert.ToDouble(v1coord.GetValue(2)), Convert.ToDouble(v1coord.GetValue(3)));
            p1 = Vector3.Transform(p1, vertTrans);
            var v1ver = exporter.AddVertex(m, p1);
            var p2 = new Vector3(Convert.ToDouble(v2coord.GetValue(1)), Convert.ToDouble(v2coord.GetValue(2)), Convert.ToDouble(v2coord.GetValue(3)));
            p2 = Vector3.Transform(p2, vertTrans);
            var v2ver = exporter.AddVertex(m, p2);
            var p3 = new Vector3(Convert.ToDouble(v3coord.GetValue(1)), Convert.ToDouble(v3coord.GetValue(2)), Convert.ToDouble(v3coord.GetValue(3)));
            p3 = Vector3.Transform(p3, vertTrans);
            var v3ver = exporter.AddVertex(m, p3);

            var vn1coord = (Array)v1.normal;
            var vn2coord = (Array)v2.normal;
            var vn3coord = (Array)v3.normal;
            var n1 = new Vector3(Convert.ToDouble(vn1coord.GetValue(1)), Convert.ToDouble(vn1coord.GetValue(2)), Convert.ToDouble(vn1coord.GetValue(3)));
            // Normals use normTrans rather than vertTrans and are narrowed to float for the
            // exporter.
            n1 = Vector3.Transform(n1, normTrans);
            var v1n = exporter.AddNormal(m, (float)n1.X, (float)n1.Y, (float)n1.Z);
            var n2 = new Vector3(Convert.ToDouble(vn2coord.GetValue(1)), Convert.ToDouble(vn2coord.GetValue(2)), Convert.ToDouble(vn2coord.GetValue(3)));
            n2 = Vector3.Transform(n2, normTrans);
            var v2n = exporter.AddNormal(m, (float)n2.X, (float)n2.Y, (float)n2.Z);
            var n3 = new Vector3(Convert.ToDouble(vn3coord.GetValue(1)), Convert.ToDouble(vn3coord.GetValue(2)), Convert.ToDouble(vn3coord.GetValue(3)));
            n3 = Vector3.Transform(n3, normTrans);
            var v3n = exporter.AddNormal(m, (float)n3.X, (float)n3.Y, (float)n3.Z);

            // AddTriangle receives the values returned by the AddVertex and AddNormal calls above,
            // all for mesh m.
            exporter.AddTriangle(m, v1ver, v2ver, v3ver, v1n, v2n, v3n);
        }
    }
}
