// Stand-in for the Navisworks host (a CAD review program that can't be had here): a model and its
// tree of items, as read from a model file by Document.AppendFile.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api
{
    public class Model
    {
        internal Model(Document document, string fileName, Guid guid, Guid sourceGuid)
        {
            Document = document;
            FileName = fileName;
            // The host gives every loaded model a Guid, made anew when the file holds none.
            Guid = guid == Guid.Empty ? Guid.NewGuid() : guid;
            SourceGuid = sourceGuid;
        }

        internal Document Document { get; private set; }

        public string FileName { get; private set; }

        public Guid Guid { get; private set; }

        public Guid SourceGuid { get; private set; }

        public ModelItem RootItem { get; internal set; }

        /// <summary>
        /// The fragments read so far, numbering them in document order.
        /// </summary>
        internal int FragmentCount;
    }

    public class ModelItem
    {
        internal readonly List<ModelItem> ChildList = new List<ModelItem>();
        internal readonly List<PropertyCategory> Categories = new List<PropertyCategory>();
        internal readonly List<InwOaFragment3> Fragments = new List<InwOaFragment3>();

        internal ModelItem(Model model, ModelItem parent, int index)
        {
            Model = model;
            Parent = parent;
            Index = index;
        }

        internal Model Model { get; private set; }

        /// <summary>
        /// The position among the parent's children.
        /// </summary>
        internal int Index { get; private set; }

        public string DisplayName { get; internal set; }

        public string ClassDisplayName { get; internal set; }

        public string ClassName { get; internal set; }

        public bool IsHidden { get; internal set; }

        public Guid InstanceGuid { get; internal set; }

        public int InstanceHashCode
        {
            get { return GetHashCode(); }
        }

        public ModelItem Parent { get; private set; }

        public IEnumerable<ModelItem> Children
        {
            get { return ChildList; }
        }

        /// <summary>
        /// Every item below this one, depth first, not this one.
        /// </summary>
        public IEnumerable<ModelItem> Descendants
        {
            get { return ChildList.SelectMany(c => new[] { c }.Concat(c.Descendants)); }
        }

        public IEnumerable<PropertyCategory> PropertyCategories
        {
            get { return Categories; }
        }

        public bool HasGeometry
        {
            get { return Geometry != null; }
        }

        /// <summary>
        /// Null for an item without fragments.
        /// </summary>
        public ModelGeometry Geometry { get; internal set; }
    }

    public class ModelGeometry
    {
        public Color ActiveColor { get; internal set; }

        public double ActiveTransparency { get; internal set; }

        public Color PermanentColor { get; internal set; }

        public double PermanentTransparency { get; internal set; }

        public Color OriginalColor { get; internal set; }

        public double OriginalTransparency { get; internal set; }
    }

    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; private set; }

        public double G { get; private set; }

        public double B { get; private set; }
    }
}
