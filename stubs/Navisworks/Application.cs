// Stand-in for the Navisworks host (a CAD review program that can't be had here): the document
// that the add-in reads, loaded from the plain XML model files described in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api
{
    public enum Units
    {
        Meters,
        Centimeters,
        Millimeters,
        Feet,
        Inches,
        Yards,
        Kilometers,
        Miles,
        Micrometers,
        Mils,
        Microinches
    }

    public static class Application
    {
        /// <summary>
        /// The open document; the host's part (the example, the tests) sets a new one to start
        /// from an empty document.
        /// </summary>
        public static Document ActiveDocument { get; set; } = new Document();
    }

    public class Document
    {
        private readonly List<Model> models = new List<Model>();

        /// <summary>
        /// The first model's units.
        /// </summary>
        public Units Units { get; private set; }

        /// <summary>
        /// The real Navisworks Document.Models is a DocumentModels collection, with members such as
        /// RootItems. This stub gives only the plain sequence of models.
        /// </summary>
        public IEnumerable<Model> Models
        {
            get { return models; }
        }

        internal int ModelCount
        {
            get { return models.Count; }
        }

        internal int IndexOf(Model model)
        {
            return models.IndexOf(model);
        }

        /// <summary>
        /// Reads a model file and adds it as a model whose FileName is that path.
        /// </summary>
        public bool AppendFile(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;

            Units units = (Units)Enum.Parse(typeof(Units), (string)root.Attribute("units") ?? "Meters");
            if (models.Count == 0)
                Units = units;

            Dictionary<string, Shape> shapes = root.Elements("shape").ToDictionary(
                s => (string)s.Attribute("name"),
                s => new Shape(s.Elements("triangle").Select(t => t.Elements("vertex").Select(readVertex).ToArray()).ToList()));

            Model model = new Model(this, fileName, readGuid(root, "guid"), readGuid(root, "sourceGuid"));
            model.RootItem = readItem(root.Element("item"), model, null, 0, shapes);
            models.Add(model);
            return true;
        }

        private static ModelItem readItem(XElement e, Model model, ModelItem parent, int index, Dictionary<string, Shape> shapes)
        {
            ModelItem item = new ModelItem(model, parent, index)
            {
                DisplayName = (string)e.Attribute("name"),
                ClassName = (string)e.Attribute("className"),
                ClassDisplayName = (string)e.Attribute("classDisplayName"),
                InstanceGuid = readGuid(e, "instanceGuid"),
                IsHidden = (bool?)e.Attribute("hidden") ?? false
            };

            foreach (XElement c in e.Elements("category"))
            {
                item.Categories.Add(new PropertyCategory(
                    (string)c.Attribute("name"),
                    c.Elements("property").Select(p => new DataProperty(
                        (string)p.Attribute("name"),
                        VariantData.Parse((string)p.Attribute("type") ?? "DisplayString", p.Value))).ToList()));
            }

            foreach (XElement f in e.Elements("fragment"))
            {
                double[] matrix = readNumbers(f, "matrix") ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                Shape shape = shapes[(string)f.Attribute("shape")];
                // Items are read depth first, each one's fragments before its children's: in
                // document order.
                InwOaFragment3 fragment = new InwOaFragment3(item, shape, matrix, model.FragmentCount++);
                shape.Fragments.Add(fragment);
                item.Fragments.Add(fragment);
            }

            if (item.Fragments.Count > 0)
            {
                item.Geometry = new ModelGeometry
                {
                    OriginalColor = readColor(e, "originalColor"),
                    OriginalTransparency = (double?)e.Attribute("originalTransparency") ?? 0,
                    PermanentColor = readColor(e, "permanentColor"),
                    PermanentTransparency = (double?)e.Attribute("permanentTransparency") ?? 0,
                    ActiveColor = readColor(e, "activeColor"),
                    ActiveTransparency = (double?)e.Attribute("activeTransparency") ?? 0
                };
            }

            int childIndex = 0;
            foreach (XElement child in e.Elements("item"))
            {
                item.ChildList.Add(readItem(child, model, item, childIndex++, shapes));
            }
            return item;
        }

        private static InwSimpleVertex readVertex(XElement v)
        {
            double[] color = readNumbers(v, "color") ?? new double[0];
            if (color.Length == 3)
                color = new[] { color[0], color[1], color[2], 1.0 };

            return new InwSimpleVertex(
                ComArray.OneBased(readNumbers(v, "coord") ?? new double[3]),
                ComArray.OneBased(readNumbers(v, "normal") ?? new double[3]),
                ComArray.OneBased(color));
        }

        private static Guid readGuid(XElement e, string name)
        {
            string text = (string)e.Attribute(name);
            return string.IsNullOrEmpty(text) ? Guid.Empty : new Guid(text);
        }

        private static Color readColor(XElement e, string name)
        {
            double[] rgb = readNumbers(e, name);
            return rgb == null ? null : new Color(rgb[0], rgb[1], rgb[2]);
        }

        private static double[] readNumbers(XElement e, string name)
        {
            string text = (string)e.Attribute(name);
            return text == null ? null : ParseNumbers(text);
        }

        internal static double[] ParseNumbers(string text)
        {
            return text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
