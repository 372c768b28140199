// Replaces the exporter library (which can't be had here): keeps the exported model in memory
// during a transaction and writes it, on commit, as plain XML (see README.md). Settings come from
// the environment: ELRALIA_OUTPUT, ELRALIA_GUID_MODE, ELRALIA_CATEGORIES.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace VEOModelExporter_Cs
{
    public class VEOModelExporter : IDisposable
    {
        private class ExportFile
        {
            public string Path;
            public Guid LinkId;
            public string Units;
        }

        private class ExportObject
        {
            public Guid Id;
            public string Name;
            public Guid Parent;
            public System.Drawing.Color? Color;
            public Guid Mesh;
            public Matrix? Transform;
            public int? SourceInt;
            public string UniqueId;
        }

        private class Mesh
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<float[]> Normals = new List<float[]>();
            public readonly List<int[]> Triangles = new List<int[]>();
        }

        private readonly string outputFolder;
        private readonly int guidGenerationMode;
        /// <summary>
        /// Null exports every category.
        /// </summary>
        private readonly HashSet<string> categories;
        private readonly List<ExportFile> files = new List<ExportFile>();
        private bool selected;
        private bool stopped;

        // The open transaction.
        private ExportFile current;
        private Dictionary<Guid, ExportObject> objects;
        private List<ExportObject> objectOrder;
        /// <summary>
        /// Category, name and value per object id; the add-in adds an item's properties before it
        /// creates the item's object.
        /// </summary>
        private Dictionary<Guid, List<string[]>> properties;
        private Dictionary<Guid, Mesh> meshes;
        private List<Guid> exportedMeshes;
        private bool failed;

        public VEOModelExporter(string hostName, string toolVersion)
        {
            outputFolder = Environment.GetEnvironmentVariable("ELRALIA_OUTPUT") ?? ".";
            string mode = Environment.GetEnvironmentVariable("ELRALIA_GUID_MODE");
            guidGenerationMode = string.IsNullOrEmpty(mode) ? 0 : int.Parse(mode, CultureInfo.InvariantCulture);
            string names = Environment.GetEnvironmentVariable("ELRALIA_CATEGORIES");
            if (names != null)
                categories = new HashSet<string>(names.Split(',').Select(n => n.Trim()));

            Console.CancelKeyPress += onCancelKeyPress;
            LogInfo("exporting from " + hostName + " " + toolVersion);
        }

        public void Dispose()
        {
            Console.CancelKeyPress -= onCancelKeyPress;
        }

        private void onCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            stopped = true;
        }

        /// <summary>
        /// The library's sign-in check against its service, which is not rebuilt here: this
        /// replacement always answers true.
        /// </summary>
        public bool ValidateSession()
        {
            return true;
        }

        /// <summary>
        /// Registers a source file, or updates the one of that path. The category and property
        /// names found are offered for choice in the library; here ELRALIA_CATEGORIES chooses.
        /// </summary>
        public void AddExportFile(string path, Guid linkId, string units, Dictionary<string, HashSet<string>> propInfo)
        {
            ExportFile file = files.FirstOrDefault(f => f.Path == path);
            if (file == null)
            {
                file = new ExportFile { Path = path };
                files.Add(file);
            }
            file.LinkId = linkId;
            file.Units = units;
        }

        public void SetupExportFiles()
        {
            Directory.CreateDirectory(outputFolder);
            selected = false;
        }

        /// <summary>
        /// The first call hands out every registered file, in the order registered; later calls
        /// return false.
        /// </summary>
        public bool SelectExportFiles(out List<string> exportFiles)
        {
            exportFiles = selected ? new List<string>() : files.Select(f => f.Path).ToList();
            bool first = !selected;
            selected = true;
            return first;
        }

        public void UpdateProgressLabel(string file, string text)
        {
            Console.WriteLine(Path.GetFileName(file) + ": " + text);
        }

        public void UpdateProgress(string file, int count, int end)
        {
            Console.WriteLine(Path.GetFileName(file) + ": " + count + "/" + end);
        }

        /// <summary>
        /// True once the user pressed Ctrl+C.
        /// </summary>
        public bool IsStopped()
        {
            return stopped;
        }

        public void OpenTransaction(string path)
        {
            current = files.First(f => f.Path == path);
            objects = new Dictionary<Guid, ExportObject>();
            objectOrder = new List<ExportObject>();
            properties = new Dictionary<Guid, List<string[]>>();
            meshes = new Dictionary<Guid, Mesh>();
            exportedMeshes = new List<Guid>();
            failed = false;
            objects.Add(current.LinkId, new ExportObject { Id = current.LinkId });
        }

        public Guid GetModelId()
        {
            return current.LinkId;
        }

        public int GetGuidGenerationMode()
        {
            return guidGenerationMode;
        }

        public bool IsPropertyCategorySelected(string name)
        {
            return categories == null || categories.Contains(name);
        }

        /// <summary>
        /// True once this library failed in the open transaction.
        /// </summary>
        public bool HasError()
        {
            return failed;
        }

        /// <summary>
        /// Writes the model to ELRALIA_OUTPUT/[source file name].elralia.xml.
        /// </summary>
        public void CommitTransaction()
        {
            ExportObject model = objects[current.LinkId];
            XElement root = new XElement("model",
                attribute("id", current.LinkId),
                attribute("name", model.Name),
                attribute("source", current.Path),
                attribute("linkId", current.LinkId),
                attribute("units", current.Units),
                propertyElements(model.Id),
                objectOrder.Select(o => new XElement("object",
                    attribute("id", o.Id),
                    attribute("name", o.Name),
                    o.Parent == Guid.Empty ? null : attribute("parent", o.Parent),
                    o.Color.HasValue ? attribute("color", o.Color.Value.ToArgb().ToString("X8")) : null,
                    o.Mesh == Guid.Empty ? null : attribute("mesh", o.Mesh),
                    o.Transform.HasValue ? attribute("transform", string.Join(" ", o.Transform.Value.ToArray().Select(number))) : null,
                    attribute("sourceInt", o.SourceInt),
                    attribute("uniqueId", o.UniqueId),
                    propertyElements(o.Id))),
                exportedMeshes.Select(id => new XElement("mesh",
                    attribute("id", id),
                    meshes[id].Vertices.Select(v => new XElement("vertex", attribute("x", number(v.X)), attribute("y", number(v.Y)), attribute("z", number(v.Z)))),
                    meshes[id].Normals.Select(n => new XElement("normal", attribute("x", number(n[0])), attribute("y", number(n[1])), attribute("z", number(n[2])))),
                    meshes[id].Triangles.Select(t => new XElement("triangle",
                        attribute("v", t[0] + " " + t[1] + " " + t[2]),
                        attribute("n", t[3] + " " + t[4] + " " + t[5]))))));

            string name = Path.GetFileNameWithoutExtension(current.Path) + ".elralia.xml";
            root.Save(Path.Combine(outputFolder, name));
            current = null;
        }

        public void AbortTransaction()
        {
            current = null;
        }

        /// <summary>
        /// A name-based id: the MD5 of the UTF-8 text, the same on every run.
        /// </summary>
        public Guid MakeGuidFromText(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>
        /// True for the model's id and for the objects created in this transaction.
        /// </summary>
        public bool IdAlreadyExists(Guid id)
        {
            return objects.ContainsKey(id);
        }

        public void CreateObject(Guid id, string name)
        {
            if (IdAlreadyExists(id))
            {
                fail("object " + id + " created twice");
                return;
            }
            ExportObject o = new ExportObject { Id = id, Name = name };
            objects.Add(id, o);
            objectOrder.Add(o);
        }

        public void RenameObject(Guid id, string name)
        {
            ExportObject o = objectOf(id);
            if (o != null)
                o.Name = name;
        }

        public void AddObjectToParent(Guid id, Guid parentId)
        {
            ExportObject o = objectOf(id);
            if (o != null && objectOf(parentId) != null)
                o.Parent = parentId;
        }

        /// <summary>
        /// Guid.Empty above the model.
        /// </summary>
        public Guid GetObjectParent(Guid id)
        {
            ExportObject o = objectOf(id);
            return o == null ? Guid.Empty : o.Parent;
        }

        public string GetObjectName(Guid id)
        {
            ExportObject o = objectOf(id);
            return o == null ? null : o.Name;
        }

        public void AddObjectProperty(Guid id, string category, string name, string value)
        {
            List<string[]> list;
            if (!properties.TryGetValue(id, out list))
            {
                list = new List<string[]>();
                properties.Add(id, list);
            }
            list.Add(new[] { category, name, value });
        }

        public void SetObjectSourceIntegerAndUniqueIds(Guid id, int sourceInt, string uniqueId)
        {
            ExportObject o = objectOf(id);
            if (o != null)
            {
                o.SourceInt = sourceInt;
                o.UniqueId = uniqueId;
            }
        }

        public void SetObjectColor(Guid id, System.Drawing.Color color)
        {
            ExportObject o = objectOf(id);
            if (o != null)
                o.Color = color;
        }

        public void SetObjectWithMesh(Guid id, Guid meshId)
        {
            ExportObject o = objectOf(id);
            if (o != null && meshOf(meshId) != null)
                o.Mesh = meshId;
        }

        public void SetObjectTransform(Guid id, Matrix transform)
        {
            ExportObject o = objectOf(id);
            if (o != null)
                o.Transform = transform;
        }

        /// <summary>
        /// Appends a vertex to the mesh, starting the mesh if it is new; returns the vertex's index.
        /// </summary>
        public int AddVertex(Guid meshId, Vector3 vertex)
        {
            List<Vector3> vertices = startedMesh(meshId).Vertices;
            vertices.Add(vertex);
            return vertices.Count - 1;
        }

        /// <summary>
        /// Appends a normal to the mesh, starting the mesh if it is new; returns the normal's index.
        /// </summary>
        public int AddNormal(Guid meshId, float x, float y, float z)
        {
            List<float[]> normals = startedMesh(meshId).Normals;
            normals.Add(new[] { x, y, z });
            return normals.Count - 1;
        }

        public void AddTriangle(Guid meshId, int v1, int v2, int v3, int n1, int n2, int n3)
        {
            Mesh mesh = meshOf(meshId);
            if (mesh != null)
                mesh.Triangles.Add(new[] { v1, v2, v3, n1, n2, n3 });
        }

        /// <summary>
        /// Marks the mesh complete, so that it is written.
        /// </summary>
        public void ExportMesh(Guid meshId)
        {
            if (meshOf(meshId) != null && !exportedMeshes.Contains(meshId))
                exportedMeshes.Add(meshId);
        }

        public void LogInfo(string text)
        {
            Console.Error.WriteLine("INFO: " + text);
        }

        public void LogError(string text)
        {
            Console.Error.WriteLine("ERROR: " + text);
        }

        private Mesh startedMesh(Guid meshId)
        {
            Mesh mesh;
            if (!meshes.TryGetValue(meshId, out mesh))
            {
                mesh = new Mesh();
                meshes.Add(meshId, mesh);
            }
            return mesh;
        }

        private ExportObject objectOf(Guid id)
        {
            ExportObject o;
            if (!objects.TryGetValue(id, out o))
                fail("no object " + id);
            return o;
        }

        private Mesh meshOf(Guid meshId)
        {
            Mesh mesh;
            if (!meshes.TryGetValue(meshId, out mesh))
                fail("no mesh " + meshId);
            return mesh;
        }

        private void fail(string text)
        {
            failed = true;
            LogError(text);
        }

        private IEnumerable<XElement> propertyElements(Guid id)
        {
            List<string[]> list;
            if (!properties.TryGetValue(id, out list))
                return null;
            return list.Select(p => new XElement("property",
                attribute("category", p[0]), attribute("name", p[1]), attribute("value", p[2]))).ToList();
        }

        /// <summary>
        /// Null, and so left out, when there is no value.
        /// </summary>
        private static XAttribute attribute(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        private static string number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string number(float value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
