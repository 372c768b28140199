/*
 * Runs the TaldaRia command end to end and checks what it writes. Each test builds XML model text.
 * The export helper saves that text as files, appends them to a new Document that it makes active,
 * runs the command with standard error captured, and loads every .elralia.xml file written under
 * the out folder. The constructor and Dispose give each test its own temporary folder and reset
 * the three ELRALIA_ environment variables. Assertions then look up objects, properties, meshes
 * and the captured log through small helpers. textGuid rebuilds expected name-derived ids as an
 * MD5 hash turned into a Guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using Xunit;

// The add-in keeps static state and the host one active document.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaRia.Tests
{
    /// <summary>
    /// Runs the add-in's command over stand-in documents loaded from small model texts and reads
    /// the models that the exporter wrote.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Guid given to the first model file only. Tests expect it as the model id, as the parent
        /// of top-level objects and inside hashed ids.
        /// </summary>
        private const string ModelGuid = "5b0f6a38-2d4e-4c8e-9a51-0c7d2f9e1a01";
        /// <summary>
        /// G1 to G3 are distinct fixed ids, so an assertion can tell which source an item's id came
        /// from.
        /// </summary>
        private const string G1 = "11111111-1111-1111-1111-111111111111";
        private const string G2 = "22222222-2222-2222-2222-222222222222";
        private const string G3 = "33333333-3333-3333-3333-333333333333";
        /// <summary>
        /// Shape named T with one triangle whose three vertex normals point along +Z. Fragments use
        /// it through shape='T', and it is appended after the item tree.
        /// </summary>
        private const string Triangle = "<shape name='T'><triangle>"
            + "<vertex coord='0 0 0' normal='0 0 1'/><vertex coord='1 0 0' normal='0 0 1'/><vertex coord='0 1 0' normal='0 0 1'/>"
            + "</triangle></shape>";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder, and the
        /// "N" format leaves the dashes out of its name.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "TaldaRia.Tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Standard error captured by the latest export call; assertions on log text must come
        /// after export.
        /// </summary>
        private string log;

        public ExportTests()
        {
            Directory.CreateDirectory(folder);
            // Environment variables are shared by the whole process, so every test sets the output
            // folder again and clears the two optional settings that other tests change.
            Environment.SetEnvironmentVariable("ELRALIA_OUTPUT", Path.Combine(folder, "out"));
            Environment.SetEnvironmentVariable("ELRALIA_GUID_MODE", null);
            Environment.SetEnvironmentVariable("ELRALIA_CATEGORIES", null);
        }

        public void Dispose()
        {
            // The recursive delete also removes the out folder and the model files.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExportWritesTheVisibleModelWithItsTreePropertiesAndMeshes()
        {
            // Site is the root item, and the test expects it to become the model itself: its name
            // and Source property land on the model element rather than on an object.
            XElement model = export(
                "<item name='Site'><category name='Item'><property name='Source'>site.dwg</property></category>"
                + "<item name='Wall'><category name='Item'><property name='GUID'>" + G1 + "</property></category>"
                + "<fragment shape='T'/></item></item>" + Triangle).Single();

            Assert.Equal(ModelGuid, (string)model.Attribute("id"));
            Assert.Equal("Site", (string)model.Attribute("name"));
            Assert.Equal("Meters", (string)model.Attribute("units"));
            Assert.Equal("site.dwg", property(model, "Item", "Source"));
            XElement wall = byName(model, "Wall");
            Assert.Equal(G1, (string)wall.Attribute("id"));
            Assert.Equal(ModelGuid, (string)wall.Attribute("parent"));
            XElement frag = byName(model, "frag");
            Assert.Equal(G1, (string)frag.Attribute("parent"));
            // The fragment refers to its geometry by mesh id rather than embedding it, and the
            // triangle gives three vertices.
            Assert.Equal((string)frag.Attribute("mesh"), (string)model.Element("mesh").Attribute("id"));
            Assert.Equal(3, model.Element("mesh").Elements("vertex").Count());
        }

        [Fact]
        public void TheStartExportsTheModelFilesNamedAndWantsOne()
        {
            string file = Path.Combine(folder, "start.xml");
            File.WriteAllText(file, "<model><item name='Site'><item name='Wall'/></item></model>");

            // With no arguments Main returns 1. Given one model file it returns 0, and the output
            // is named after the input, so start.xml becomes start.elralia.xml in the out folder.
            Assert.Equal(1, ExportModel.Program.Main(new string[0]));
            Assert.Equal(0, ExportModel.Program.Main(new[] { file }));
            XElement model = XDocument.Load(Path.Combine(folder, "out", "start.elralia.xml")).Root;
            // The first object is Wall, not Site, because the root item becomes the model.
            Assert.Equal("Wall", (string)model.Element("object").Attribute("name"));
        }

        [Fact]
        public void NamesFallBackAndHiddenItemsAreLeftOutWithTheirSubtree()
        {
            // Names fall back from name to classDisplayName to className. The hidden item is
            // dropped together with its child, though the child is not marked hidden.
            XElement model = export(
                "<item name='Site'>"
                + "<item name='Named' classDisplayName='Shown' className='Internal'/>"
                + "<item classDisplayName='Shown' className='Internal'/>"
                + "<item className='Internal'/>"
                + "<item name='Hidden' hidden='true'><item name='UnderHidden'/></item>"
                + "</item>").Single();

            Assert.Equal("Site", (string)model.Attribute("name"));
            // Objects keep the order of the item tree.
            Assert.Equal(new[] { "Named", "Shown", "Internal" }, model.Elements("object").Select(o => (string)o.Attribute("name")));
        }

        [Fact]
        public void IdsComeFromGuidThenInstanceGuidThenAreMadeFromTheName()
        {
            // Each item checks a different id source, and ByGuid takes G1 first so the two Twin
            // items then reuse an id already held.
            XElement model = export(
                "<item name='Site'>"
                + "<item name='ByGuid'>" + itemGuid(G1) + "</item>"
                + "<item name='Differ' instanceGuid='" + G3 + "'>" + itemGuid(G2) + "</item>"
                + "<item name='ByInstance' instanceGuid='" + G2 + "'/>"
                + "<item name='Made'/>"
                + "<item name='Bad'>" + itemGuid("not-a-guid") + "<item name='BadChild'/></item>"
                + "<item name='Twin'>" + itemGuid(G1) + "</item>"
                + "<item name='Twin'>" + itemGuid(G1) + "</item>"
                + "</item>").Single();

            Assert.Equal(G1, id(model, "ByGuid"));
            // With both GUID G2 and instanceGuid G3 present, the id is G3, and the mismatch is
            // logged as INFO.
            Assert.Equal(G3, id(model, "Differ"));
            Assert.Contains("INFO: Site/Differ has different GUID and InstanceGuid", log);
            Assert.Equal(G2, id(model, "ByInstance"));
            // With no GUID at all, the id is the MD5 of the model guid in braces followed by the
            // name.
            Assert.Equal(textGuid("{" + ModelGuid + "}Made"), id(model, "Made"));
            Assert.Contains("ERROR: failed parsing GUID not-a-guid", log);
            // An unparseable GUID logs an ERROR and drops both the item and its child.
            Assert.DoesNotContain(model.Elements("object"), o => ((string)o.Attribute("name")).StartsWith("Bad"));
            // The two Twins reuse G1 and get hashed ids instead: the first hashes ModelGuid+Twin,
            // the second ModelGuid+Twin>>1, so they stay distinct. These texts carry no braces,
            // unlike Made.
            Assert.Equal(new[] { textGuid(ModelGuid + "Twin"), textGuid(ModelGuid + "Twin>>1") },
                model.Elements("object").Where(o => (string)o.Attribute("name") == "Twin").Select(o => (string)o.Attribute("id")));
        }

        [Fact]
        public void IdModeFiveRehashesGuidAndInstanceGuid()
        {
            // With mode 5, the test expects each GUID and InstanceGuid to be hashed as text rather
            // than used as it stands.
            Environment.SetEnvironmentVariable("ELRALIA_GUID_MODE", "5");

            XElement model = export(
                "<item name='Site'><item name='ByGuid'>" + itemGuid(G1) + "</item>"
                + "<item name='ByInstance' instanceGuid='" + G2 + "'/></item>").Single();

            Assert.Equal(textGuid(G1), id(model, "ByGuid"));
            Assert.Equal(textGuid(G2), id(model, "ByInstance"));
        }

        [Fact]
        public void UniqueIdsComeFromIfcGuidThenGuidThenInstanceGuidThenHandleOrElementId()
        {
            // Each item fails one more uniqueId source, so the fallback chain can be followed step
            // by step.
            XElement model = export(
                "<item name='Site'>"
                + "<item name='Ifc'>" + ifcGuid("0ID5PuchpUy18qLdYQlDxm") + "</item>"
                + "<item name='ShortIfc'>" + itemGuid(G1) + ifcGuid("0ID5PuchpUy18qLdYQlDx") + "</item>"
                + "<item name='WrongCharacterIfc' instanceGuid='" + G2 + "'>" + ifcGuid("0ID5PuchpUy18qLdYQlDx!") + "</item>"
                + "<item name='TooLargeIfc'>" + ifcGuid("4ID5PuchpUy18qLdYQlDxm")
                + "<category name='Entity Handle'><property name='Value'>1F3</property></category></item>"
                + "<item name='Element'><category name='Element ID'><property name='Value'>42</property></category></item>"
                + "</item>").Single();

            // A well-formed 22-character IfcGUID is converted to this standard GUID form.
            Assert.Equal("12345678-9abc-def0-1234-56789abcdef0", uniqueId(model, "Ifc"));
            // A 21-character IfcGUID is rejected, and the item's GUID G1 is used.
            Assert.Equal(G1, uniqueId(model, "ShortIfc"));
            // The '!' makes the IfcGUID invalid; with no GUID property, instanceGuid G2 is used.
            Assert.Equal(G2, uniqueId(model, "WrongCharacterIfc"));
            // The test name calls this IfcGUID too large, and the Entity Handle value 1F3 is used
            // in its place.
            Assert.Equal("1F3", uniqueId(model, "TooLargeIfc"));
            // With none of the above, the Element ID value is used.
            Assert.Equal("42", uniqueId(model, "Element"));
        }

        [Fact]
        public void EmptyValuesAreDroppedRepeatsJoinedAndUnselectedCategoriesLeftOut()
        {
            // Comma-separated list of category names to export; Secret is not in it.
            Environment.SetEnvironmentVariable("ELRALIA_CATEGORIES", "Item,Data");

            XElement model = export(
                "<item name='Site'><item name='Part'>"
                + "<category name='Data'><property name='Empty'/><property name='Blank'> </property>"
                + "<property name='Size'>A</property><property name='Size'>B</property><property name='Size'>A</property>"
                + "<property name='Count' type='Int32'>3</property></category>"
                + "<category name='Data'><property name='Size'>C</property></category>"
                + "<category name='Secret'><property name='Code'>X</property></category>"
                + "</item></item>").Single();

            XElement part = byName(model, "Part");
            // Empty and blank values are dropped. Size appears once although it is given four
            // times, and properties keep the order in which they first appear.
            Assert.Equal(new[] { "Size", "Count" }, part.Elements("property").Select(p => (string)p.Attribute("name")));
            // The values of both Data categories are joined with " | ", and the repeated A is kept
            // once: A, B, A, C gives A | B | C.
            Assert.Equal("A | B | C", property(part, "Data", "Size"));
            // An Int32 value is written as plain text.
            Assert.Equal("3", property(part, "Data", "Count"));
        }

        [Fact]
        public void AShapeDrawnOnceBecomesOneMeshInWorldCoordinates()
        {
            // The matrix holds its translation in the last four numbers. It scales x by 2 and
            // moves by 10 along x.
            XElement model = export(
                "<item name='Site'><item name='Plate'><fragment shape='T' matrix='2 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1'/></item></item>"
                + Triangle).Single();

            XElement mesh = model.Elements("mesh").Single();
            // (0,0,0), (1,0,0) and (0,1,0) become (10,0,0), (12,0,0) and (10,1,0). A shape drawn
            // once is baked into world coordinates.
            Assert.Equal(new[] { "10 0 0", "12 0 0", "10 1 0" }, mesh.Elements("vertex").Select(xyz));
            Assert.All(mesh.Elements("normal").Select(xyz), n => Assert.Equal("0 0 1", n));
            // Because the vertices are already placed, the fragment carries no transform.
            Assert.Null(byName(model, "frag").Attribute("transform"));
        }

        [Fact]
        public void VertexColoursSplitTheMeshAndFacesOfMixedColourAreDropped()
        {
            // Shape S has one all-red triangle, one uncoloured triangle and one triangle mixing
            // red and blue.
            string red = " color='1 0 0 1'";
            XElement model = export(
                "<item name='Site'><item name='Sign' originalColor='0 1 0'><fragment shape='S'/></item></item>"
                + "<shape name='S'>"
                + "<triangle><vertex" + red + "/><vertex" + red + "/><vertex" + red + "/></triangle>"
                + "<triangle><vertex/><vertex/><vertex/></triangle>"
                + "<triangle><vertex" + red + "/><vertex color='0 0 1 1'/><vertex" + red + "/></triangle>"
                + "</shape>").Single();

            // The all-red triangle becomes its own fragment, whose name carries the colour.
            // Colours are written as ARGB hex, so opaque red is FFFF0000.
            XElement coloured = byName(model, "frag Color [A=255, R=255, G=0, B=0]");
            Assert.Equal("FFFF0000", (string)coloured.Attribute("color"));
            // The uncoloured triangle takes the item's original colour, so 0 1 0 gives FF00FF00.
            Assert.Equal("FF00FF00", (string)byName(model, "frag").Attribute("color"));
            // The colour is written on the fragments, not on the item.
            Assert.Null(byName(model, "Sign").Attribute("color"));
            Assert.Equal(2, model.Elements("mesh").Count());
            // The mixed triangle is dropped, which leaves two meshes of one triangle each.
            Assert.All(model.Elements("mesh"), m => Assert.Single(m.Elements("triangle")));
        }

        [Fact]
        public void AShapeDrawnByTwoItemsIsSharedAndPlacedByEachItemsTransform()
        {
            // Shape S splits into an uncoloured and a red part, so each of A and B gets two
            // fragments.
            XElement model = export(
                "<item name='Site'><item name='A'><fragment shape='S'/></item>"
                + "<item name='B'><fragment shape='S' matrix='1 0 0 0 0 1 0 0 0 0 1 0 5 6 7 1'/></item></item>"
                + "<shape name='S'><triangle><vertex/><vertex coord='1 0 0'/><vertex/></triangle>"
                + "<triangle><vertex color='1 0 0'/><vertex color='1 0 0'/><vertex color='1 0 0'/></triangle></shape>").Single();

            XElement[] frags = model.Elements("object").Where(o => ((string)o.Attribute("name")).StartsWith("frag")).ToArray();
            // Fragments follow item order: two under A, then two under B.
            Assert.Equal(new[] { id(model, "A"), id(model, "A"), id(model, "B"), id(model, "B") }, frags.Select(f => (string)f.Attribute("parent")));
            // A shape shared by several items keeps its local coordinates, so even A's identity
            // placement is written as a transform.
            Assert.Equal("1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1", (string)frags[1].Attribute("transform"));
            Assert.Equal("1 0 0 0 0 1 0 0 0 0 1 0 5 6 7 1", (string)frags[3].Attribute("transform"));
            string[] meshes = model.Elements("mesh").Select(m => (string)m.Attribute("id")).ToArray();
            // The same mesh ids repeat for B's fragments, so the geometry is written only once and
            // shared.
            Assert.Equal(meshes.Concat(meshes), frags.Select(f => (string)f.Attribute("mesh")));
            // The second vertex of the first mesh stays (1,0,0) in local coordinates, with no
            // translation applied.
            Assert.Equal("1 0 0", xyz(model.Element("mesh").Elements("vertex").ElementAt(1)));

            // A fragment that draws nothing still takes its place, so the next one keeps its transform.
            model = export(
                "<item name='Site'><item name='A'><fragment shape='E'/><fragment shape='T' matrix='1 0 0 0 0 1 0 0 0 0 1 0 1 2 3 1'/></item>"
                + "<item name='B'><fragment shape='E'/><fragment shape='T' matrix='1 0 0 0 0 1 0 0 0 0 1 0 5 6 7 1'/></item></item>"
                + "<shape name='E'/>" + Triangle).Single();

            // Only the fragments from T are named exactly frag; they carry the matrices given for
            // A and B.
            frags = model.Elements("object").Where(o => (string)o.Attribute("name") == "frag").ToArray();
            Assert.Equal(new[] { "1 0 0 0 0 1 0 0 0 0 1 0 1 2 3 1", "1 0 0 0 0 1 0 0 0 0 1 0 5 6 7 1" }, frags.Select(f => (string)f.Attribute("transform")));
        }

        [Fact]
        public void TheAppearanceColourIsActiveThenPermanentThenOriginal()
        {
            // Each item drops one more colour source, so the order active, permanent, original can
            // be read off the results.
            XElement model = export(
                "<item name='Site'>"
                + "<item name='Active' activeColor='1 0 0' activeTransparency='0.25' permanentColor='0 1 0' originalColor='0 0 1'><fragment shape='T'/></item>"
                + "<item name='Permanent' permanentColor='0 1 0' originalColor='0 0 1'><fragment shape='T'/></item>"
                + "<item name='Original' originalColor='0 0 1' originalTransparency='1'><fragment shape='T'/></item>"
                + "</item>" + Triangle).Single();

            // An active transparency of 0.25 gives an alpha of 0.75 × 255 = 191, which is BF.
            Assert.Equal("BFFF0000", (string)byName(model, "Active").Attribute("color"));
            Assert.Equal("FF00FF00", (string)byName(model, "Permanent").Attribute("color"));
            // A transparency of 1 gives an alpha of 00.
            Assert.Equal("000000FF", (string)byName(model, "Original").Attribute("color"));
        }

        [Fact]
        public void ADocumentWithTwoModelsWritesTwoFiles()
        {
            // Each text becomes its own model file, so two files are appended and two outputs are
            // read.
            XElement[] models = export(
                "<item name='First'><item name='A'><fragment shape='T'/></item></item>" + Triangle,
                "<item name='Second'><item name='B'><fragment shape='T'/></item></item>" + Triangle);

            Assert.Equal(new[] { "First", "Second" }, models.Select(m => (string)m.Attribute("name")));
            // Each model writes its own mesh for T, so the shape is not shared across models.
            Assert.All(models, m => Assert.Single(m.Elements("mesh")));
        }

        /// <summary>
        /// Loads each model text (the item tree and shapes) as model0.xml, model1.xml... into a new
        /// active document, runs the command and returns the written models.
        /// </summary>
        private XElement[] export(params string[] modelTexts)
        {
            // A fresh document for each call, so models from an earlier export are not carried
            // over.
            Document document = new Document();
            List<string> outputs = new List<string>();
            for (int i = 0; i < modelTexts.Length; i++)
            {
                string file = Path.Combine(folder, "model" + i + ".xml");
                // Only model0 gets ModelGuid, so expected hashed ids hold for the first model
                // only.
                string guid = i == 0 ? ModelGuid : Guid.NewGuid().ToString();
                File.WriteAllText(file, "<model guid='" + guid + "'>" + modelTexts[i] + "</model>");
                document.AppendFile(file);
                // Output paths are worked out here in file order, so the returned array lines up
                // with modelTexts.
                outputs.Add(Path.Combine(folder, "out", "model" + i + ".elralia.xml"));
            }
            // The command reads the static active document, which must be set before Execute.
            Application.ActiveDocument = document;

            TextWriter error = Console.Error;
            StringWriter writer = new StringWriter();
            // Standard error is redirected to collect INFO and ERROR lines.
            Console.SetError(writer);
            try
            {
                new TaldaRia().Execute();
            }
            finally
            {
                // Restored in finally so that a failing command does not leave the console
                // redirected for later tests.
                Console.SetError(error);
            }
            // If Execute throws, this line is skipped and log keeps the previous test's text.
            log = writer.ToString();
            // Loading throws if the command did not write one of the files, which fails the test.
            return outputs.Select(o => XDocument.Load(o).Root).ToArray();
        }

        /// <summary>
        /// Wraps an id in the Item category's GUID property.
        /// </summary>
        private static string itemGuid(string guid)
        {
            return "<category name='Item'><property name='GUID'>" + guid + "</property></category>";
        }

        /// <summary>
        /// Wraps an id in the Element category's IfcGUID property.
        /// </summary>
        private static string ifcGuid(string ifcGuid)
        {
            return "<category name='Element'><property name='IfcGUID'>" + ifcGuid + "</property></category>";
        }

        private static XElement byName(XElement model, string name)
        {
            // Single throws on none or on more than one match, which is why the Twin and frag
            // checks filter with Where instead.
            return model.Elements("object").Single(o => (string)o.Attribute("name") == name);
        }

        private static string id(XElement model, string name)
        {
            return (string)byName(model, name).Attribute("id");
        }

        private static string uniqueId(XElement model, string name)
        {
            return (string)byName(model, name).Attribute("uniqueId");
        }

        private static string property(XElement element, string category, string name)
        {
            // Single expects exactly one element for the pair, which is how repeated values are
            // shown to be joined.
            return element.Elements("property")
                .Where(p => (string)p.Attribute("category") == category && (string)p.Attribute("name") == name)
                .Select(p => (string)p.Attribute("value")).Single();
        }

        private static string xyz(XElement e)
        {
            // Joins x, y and z with single spaces, so points compare as strings like "10 0 0".
            return e.Attribute("x").Value + " " + e.Attribute("y").Value + " " + e.Attribute("z").Value;
        }

        private static string textGuid(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Guid(byte[]) reads the first three fields in little-endian order, so the string
                // is not the hex digest in its own order.
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).ToString();
            }
        }
    }
}
