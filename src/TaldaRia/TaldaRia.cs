/*
 * Exports every model in the active Navisworks document through a VEOModelExporter, one
 * transaction per model file, writing only items that are not hidden. Execute runs two passes.
 * First it registers each model file and walks its tree with getPropertiesInfo to collect category
 * and property names and to count the items that will be exported. Then, for each file the
 * exporter selects, exportItemsRecursive walks the tree again and calls exportItem, which uses
 * processItemProperties to build each object. The fields meshHash, matrixHash, isSharedHash and
 * itemNamesInParent hold per-file state shared by all items, and the exporter field is only usable
 * inside Execute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using VEOModelExporter_Cs;
using Autodesk.Navisworks.Api.ComApi;
using Color = System.Drawing.Color;

namespace TaldaRia
{
    [Plugin("TaldaRia", "INMM",
      ToolTip = "Export visible models to ElraLia Model",
    DisplayName = "ElraLia Model Exporter")]
    [AddInPlugin(AddInLocation.AddIn, LoadForCanExecute = true,
      LargeIcon = "ElraLiaModel.ico")]
    public class TaldaRia : AddInPlugin
    {
        /// <summary>
        /// Static, so the guard holds across every instance in the process: Execute returns 0
        /// straight away while an earlier export is still running, and the finally block resets it
        /// even when the export throws.
        /// </summary>
        static bool isRunning = false;
        /// <summary>
        /// Created and disposed by the using block in Execute; every helper below calls it, so they
        /// can only run during Execute.
        /// </summary>
        VEOModelExporter exporter;
        /// <summary>
        /// File path used as the progress key by UpdateProgress; it is set before each walk over a
        /// model.
        /// </summary>
        string currentSourceFile;
        /// <summary>
        /// Per-file cache from a fragment path string (see makePathString) to one slot per fragment
        /// mesh. Each slot holds the mesh guid and its colour-to-sub-mesh map, or Guid.Empty with a
        /// null map when that fragment gave no geometry. Items whose path is already a key reuse
        /// these meshes instead of generating geometry again.
        /// </summary>
        Dictionary<string, List<KeyValuePair<Guid, Dictionary<Color, Guid>>>> meshHash = new Dictionary<string, List<KeyValuePair<Guid, Dictionary<Color, Guid>>>>();
        /// <summary>
        /// Local-to-world matrices stored per fragment path in fragment order; index k lines up
        /// with slot k of meshHash for the same path.
        /// </summary>
        Dictionary<string, List<Matrix>> matrixHash = new Dictionary<string, List<Matrix>>();
        /// <summary>
        /// True when the item that filled the cache entry had fragments under more than one
        /// distinct path; its meshes were kept untransformed and get per-object transforms.
        /// </summary>
        Dictionary<string, bool > isSharedHash = new Dictionary<string, bool>();
        /// <summary>
        /// Counts id collisions per parent id plus node name, so that repeated names under one
        /// parent get distinct text for MakeGuidFromText.
        /// </summary>
        Dictionary<string, int> itemNamesInParent = new Dictionary<string, int>();
        /// <summary>
        /// Link id of the current model in braced "B" format. It is prefixed to the node name when
        /// an item has neither a GUID property nor an InstanceGuid, so the generated ids differ per
        /// model link.
        /// </summary>
        string fingerprintStr;
        /// <summary>
        /// True when the document holds more than one model; makePathString then drops the first
        /// path element.
        /// </summary>
        bool isBatch;
        /// <summary>
        /// Read from the exporter for each file. Mode 5 re-hashes GUID and InstanceGuid values
        /// through MakeGuidFromText.
        /// </summary>
        int guidGenerationMode;
     
        /// <summary>
        /// Returns 0 on every path; the parameters are not read.
        /// </summary>
        public override int Execute(params string[] parameters)
        {
            if (isRunning)
                return 0;

            try
            {
                isRunning = true;

                string toolVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The exporter is disposed at the end of the using block, including on the early
                // returns inside it.
                using (exporter = new VEOModelExporter("Navisworks", toolVersion))
                {
                    // When the session is not valid, nothing is exported.
                    if (!exporter.ValidateSession())
                        return 0;

                    // The document units are passed with each file in the second registration.
                    string units = Autodesk.Navisworks.Api.Application.ActiveDocument.Units.ToString();

                    Dictionary<string, Model> models = new Dictionary<string, Model>();
                    // First registration: each model is added with an empty link id and no units
                    // or property info, so the exporter knows the file list. Models are keyed by
                    // FileName, and Dictionary.Add throws if two models share a file name.
                    foreach (Model model in Autodesk.Navisworks.Api.Application.ActiveDocument.Models)
                    {
                        string filePath = model.FileName;
                        models.Add(filePath, model);
                        exporter.AddExportFile(filePath, Guid.Empty, null, null);
                    }

                    isBatch = models.Count > 1;

                    exporter.SetupExportFiles();

                    Dictionary<Model, int> itemCounts = new Dictionary<Model, int>();

                    // Second registration: for each model, walks the whole tree to gather the
                    // property names that have values, then adds the file again with its link id,
                    // units and that info. SetupExportFiles is called again afterwards.
                    foreach (KeyValuePair<string, Model> pair in models)
                    {
                        string filePath = pair.Key;
                        Model curmodel = pair.Value;

                        // SourceGuid is preferred, and the model's own Guid is used when
                        // SourceGuid is Guid.Empty. The export loop applies the same rule, so
                        // fingerprintStr matches the registered link id.
                        Guid curlinkid = curmodel.SourceGuid;
                        if (curlinkid == Guid.Empty)
                            curlinkid = curmodel.Guid;

                        Dictionary<string, HashSet<string>> propInfo = new Dictionary<string, HashSet<string>>();

                       currentSourceFile = filePath;
                       exporter.UpdateProgressLabel(filePath, "Getting parameters info...");

                        int curCount = 0;
                        int progress = 0;
                        // Descendants enumerates the whole tree once, hidden items included, to
                        // give the progress bar its upper bound for this pass.
                        int endProgress = curmodel.RootItem.Descendants.Count();
                        getPropertiesInfo(curmodel.RootItem, propInfo, ref curCount, ref progress, endProgress);
                        // curCount counts the items that are not hidden and not under a hidden
                        // item. It becomes the progress total for the export pass, which skips the
                        // same items.
                        itemCounts.Add(curmodel, curCount);


                        exporter.AddExportFile(filePath, curlinkid, units, propInfo);
                    }

                    exporter.SetupExportFiles();

                    List<string> exportFiles;

                    // SelectExportFiles hands out batches of file paths until it returns false.
                    while (exporter.SelectExportFiles(out exportFiles))
                    {
                        foreach (string filePath in exportFiles)
                        {
                            // The caches hold guids and paths from the previous file, so they are
                            // emptied before each file; otherwise one model's meshes could be
                            // reused for another.
                            meshHash.Clear();
                            matrixHash.Clear();
                            isSharedHash.Clear();
                            itemNamesInParent.Clear();
                            currentSourceFile = filePath;
                            // Everything created until CommitTransaction or AbortTransaction
                            // belongs to this file.
                            exporter.OpenTransaction(filePath);

                            guidGenerationMode = exporter.GetGuidGenerationMode();

                            Model curmodel = models[filePath];

                            // The model object made by the exporter is renamed to the root item's
                            // display name when it has one.
                            string linkname = curmodel.RootItem.DisplayName;
                            if (linkname != null)
                            {
                                exporter.RenameObject(exporter.GetModelId(), linkname);
                            }
                            Guid curlinkid = curmodel.SourceGuid;
                            if (curlinkid == Guid.Empty)
                                curlinkid = curmodel.Guid;

                            fingerprintStr = curlinkid.ToString("B");

                            int curCount = 0;

                            int endcount = itemCounts[curmodel];

                            // The root is passed with Guid.Empty as its parent, which makes
                            // processItemProperties use the exporter's model id for it.
                            exportItemsRecursive(curmodel.RootItem, Guid.Empty, ref curCount, endcount);

                            // A stop request aborts this file's transaction and leaves only the
                            // inner foreach; the while loop then asks SelectExportFiles again.
                            if (exporter.IsStopped())
                            {
                                exporter.AbortTransaction();
                                break;
                            }
                            else
                            {
                                exporter.CommitTransaction();
                            }
                        }
                    }
                }

            }
            finally
            {
                isRunning = false;
            }

            return 0;
        }

        // display name can be empty and mouse over tool tips will display class display name instead
        private string itemName(ModelItem item)
        {
            // Falls back from DisplayName to ClassDisplayName to ClassName and takes the first
            // that is neither null nor empty; the result can still be empty.
            string name = item.DisplayName;

            if (String.IsNullOrEmpty(name))
            {
                name = item.ClassDisplayName;
                if (String.IsNullOrEmpty(name))
                    name = item.ClassName;
            }

            return name;
        }

        /// <summary>
        /// Depth-first export. A hidden item is skipped together with its whole subtree, and the
        /// walk stops at every level once the exporter reports a stop or an error. Items are
        /// counted in the same order and by the same hidden rule as getPropertiesInfo. When
        /// exportItem returns Guid.Empty, the item's children are not visited, since they would
        /// have no parent object.
        /// </summary>
        private void exportItemsRecursive(ModelItem item, Guid parentId, ref int count, int endcount)
        {
            if (item.IsHidden || exporter.IsStopped() || exporter.HasError())
                return;

            exporter.UpdateProgress(currentSourceFile, ++count, endcount);

            Guid nodeId = exportItem(item, parentId);

            if (nodeId == Guid.Empty)
                return;

            
            foreach (ModelItem child in item.Children)
            {
                exportItemsRecursive(child, nodeId, ref count, endcount);
            }
        }

        /// <summary>
        /// Turns a property value into text by testing the VariantData kinds in a fixed order, and
        /// the first match wins; numbers and dates use ToString with the current culture. The
        /// result is trimmed, and the method returns true only when it is non-empty. A null value,
        /// an unlisted kind or whitespace-only text therefore counts as absent and leaves val as
        /// string.Empty.
        /// </summary>
        private bool getPropVal(DataProperty p, out string val)
        {
            val = string.Empty;

            VariantData vd = p.Value;

            if (vd != null)
            {
                if (vd.IsDisplayString)
                    val = vd.ToDisplayString();
                else if (vd.IsDoubleLength)
                    val = vd.ToDoubleLength().ToString();
                else if (vd.IsDoubleArea)
                    val = vd.ToDoubleArea().ToString();
                else if (vd.IsDoubleVolume)
                    val = vd.ToDoubleVolume().ToString();
                else if (vd.IsDoubleAngle)
                    val = vd.ToDoubleAngle().ToString();
                else if (vd.IsAnyDouble)
                    val = vd.ToAnyDouble().ToString();
                else if (vd.IsIdentifierString)
                    val = vd.ToIdentifierString();
                else if (vd.IsBoolean)
                    val = vd.ToBoolean().ToString();
                else if (vd.IsDateTime)
                    val = vd.ToDateTime().ToString();
                else if (vd.IsInt32)
                    val = vd.ToInt32().ToString();
                else if (vd.IsNamedConstant)
                    val = vd.ToNamedConstant().ToString();
                else if (vd.IsPoint2D)
                    val = vd.ToPoint2D().ToString();
                else if (vd.IsPoint3D)
                    val = vd.ToPoint3D().ToString();

                val = val.Trim();
            }
            
            return !string.IsNullOrEmpty(val);
        }
        /// <summary>
        /// Progress is counted for each visited item before the hidden check, but a hidden item's
        /// children are not visited. For each item that is not hidden, every category name gets an
        /// entry, even one whose properties are all empty. The display names of properties that
        /// have a value go into its set, and the HashSet drops repeats across items.
        /// </summary>
        private void getPropertiesInfo(ModelItem item, Dictionary<string, HashSet<string>> propInfo, ref int visibleCount, ref int progress, int endprogress)
        {
            exporter.UpdateProgress(currentSourceFile, ++progress, endprogress);

            if (item.IsHidden)
                return;

            visibleCount++;

            foreach (PropertyCategory cat in item.PropertyCategories)
            {
                string catName = cat.DisplayName;

                HashSet<string> keys;
                if (!propInfo.TryGetValue(catName, out keys))
                {
                    keys = new HashSet<string>();
                    propInfo.Add(catName, keys);
                }

                foreach (DataProperty p in cat.Properties)
                {
                    string val;
                    if (!getPropVal(p, out val))
                        continue;

                    keys.Add(p.DisplayName);
                }
            }

            foreach (ModelItem child in item.Children)
            {
                getPropertiesInfo(child, propInfo, ref visibleCount, ref progress, endprogress);
            }
        }


        /// <summary>
        /// Sets the object colour from the item's geometry colour. It does nothing for an empty id
        /// or a null item, or when getAppearenceColor finds no colour.
        /// </summary>
        private void exportNodeColor(ModelItem item, Guid nodeId)
        {
            if (nodeId.Equals(Guid.Empty) || item == null)
                return;

            NavisMaterial m = getAppearenceColor(item );

            if (m != null)
                exporter.SetObjectColor(nodeId, m.Color);
         
        }

        /// <summary>
        /// Builds a material from a category's Transparency, Diffuse.Red, Diffuse.Green,
        /// Diffuse.Blue and Name properties, parsing the text given by getPropVal; a missing
        /// property keeps 0 or an empty name.
        /// </summary>
        private NavisMaterial getAppearenceColor(int elementId, PropertyCategory cat)
        {
            double transparency = 0.0;
            double R = 0.0;
            double G = 0.0;
            double B = 0.0;
            string strname = string.Empty;


            foreach (DataProperty prop in cat.Properties)
            {
                string value = string.Empty;
                if (!getPropVal(prop, out value))
                    continue;

                switch (prop.DisplayName)
                {
                    case "Transparency":
                        // double.TryParse sets its out value to 0 when parsing fails, so text that
                        // cannot be parsed yields 0.
                        double.TryParse(value, out transparency);
                        break;
                    case "Diffuse.Red":
                        double.TryParse(value, out R);
                        break;
                    case "Diffuse.Green":
                        double.TryParse(value, out G);
                        break;
                    case "Diffuse.Blue":
                        double.TryParse(value, out B);
                        break;
                    case "Name":
                        strname = value;
                        break;
                }
            }

            return new NavisMaterial(strname, R, G, B, transparency);
        }

        /// <summary>
        /// Picks the first non-null of the active, permanent and original colour, each with its
        /// matching transparency. It returns null when the item has no geometry or none of the
        /// three colours is set, and the name comes from the item's Material property.
        /// </summary>
        private NavisMaterial getAppearenceColor(ModelItem item)
        {
            NavisMaterial m = null;

            // early out if don't have geometry then skip getting color
            if (item.Geometry == null)
                return m;

            string name = getMaterialName( item );

            if (null != item.Geometry.ActiveColor)
                m = toNavisMaterial( name, item.Geometry.ActiveColor, item.Geometry.ActiveTransparency  );

            else if (null != item.Geometry.PermanentColor)
                m = toNavisMaterial(name, item.Geometry.PermanentColor, item.Geometry.PermanentTransparency);

            else if (null != item.Geometry.OriginalColor)
                m = toNavisMaterial(name, item.Geometry.OriginalColor, item.Geometry.OriginalTransparency);

            return m;
        }

        private NavisMaterial toNavisMaterial(string name, Autodesk.Navisworks.Api.Color color, double transparency )
        {
            return new NavisMaterial(name, color.R, color.G, color.B, transparency);
        }

        /// <summary>
        /// Returns the value of the first property named Name in the category, or an empty string
        /// when there is none or it has no value.
        /// </summary>
        private string getMaterialName(PropertyCategory cat)
        {
            DataProperty prop = cat.Properties.Where(p => p.DisplayName.Equals("Name")).FirstOrDefault();
            string strname = string.Empty;
            if (prop != null)
                getPropVal(prop, out strname);

            return strname;
        }

        private string getMaterialName( ModelItem item )
        {
            // Searches all categories in order and takes the first property named Material.
            DataProperty prop = item.PropertyCategories.SelectMany(c=>c.Properties).Where(p => p.DisplayName.Equals("Material")).FirstOrDefault();
            string strname = string.Empty;
            if( prop != null )
                getPropVal( prop, out strname);

            return strname;
        }

        /// <summary>
        /// Looks up the material by InstanceHashCode, starting at the item and moving up through
        /// each parent until a non-empty name is found. An item without geometry gets an empty name
        /// straight away, and reaching the top without a match also gives an empty name.
        /// </summary>
        private string getMaterialName(ModelItem modelItem, Dictionary<int, string> materialMaps)
        {
            ModelItem item = modelItem;
            string materialName = string.Empty;
            if (!modelItem.HasGeometry)
            {
                return materialName;
            }
            while (item != null)
            {
                int hashCode = item.InstanceHashCode;
                if (materialMaps.ContainsKey(hashCode))
                {
                    materialName = materialMaps[hashCode];
                }
                if (!string.IsNullOrEmpty(materialName))
                {
                    break;
                }
                item = item.Parent;
            }
            return materialName;
        }

        /// <summary>
        /// Builds a slash-separated path from exporter object names by following GetObjectParent
        /// until Guid.Empty. Example: leaf C under B under root A gives ids [C, B, A], which become
        /// the names A, B, C and the result "A/B/C". Guid.Empty as input gives an empty string.
        /// </summary>
        public string fullObjectPathName(Guid objectId)
        {
            // get the list of IDs from leaf to root
            List<Guid> ids = new List<Guid>();
            while (objectId != Guid.Empty)
            {
                ids.Add(objectId);
                objectId = exporter.GetObjectParent(objectId);
            }

            // pull out all the names in order from root down to leaf
            int count = ids.Count;
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                names[i] = exporter.GetObjectName(ids[count - 1 - i]);
            }

            return string.Join("/", names);
        }

        /// <summary>
        /// Collects the item's properties per category, works out the object id and a source unique
        /// id, and adds the selected categories as properties of that id. For the root (parentId
        /// empty), the exporter's model id is used and the id steps are skipped, so itemUniqueId
        /// stays null. It returns Guid.Empty when a GUID property cannot be parsed or no free id
        /// can be made.
        /// </summary>
        private Guid processItemProperties(ModelItem item, Guid parentId, out string itemUniqueId)
        {
            itemUniqueId = null;

            // have to create our own guids because Bentley doesn't know about guids and since we create our own instance
            // (via global settings) for each model link the model settings get destroyed
            Guid itemId = Guid.Empty;
            if( parentId == Guid.Empty )
                itemId = exporter.GetModelId(); // only when we are root node

            string guid = null;
            string ifcGuidValue = string.Empty;
            string nodeName;
            string spatialId = null;
            string elementId = null;
            string entityHandle = null;
            
            // some properties have same name across categories but different values so have to track this per category
            // some categories have same names, but different value so have to track this per category
            // some vendors have the same both category name and type but different value, so have to separate by vendors
            // item, element id, element, entity handle, sp3d
            Dictionary<string, Dictionary<string, string>> propKeyValues = new Dictionary<string, Dictionary<string, string>>();

            foreach (PropertyCategory cat in item.PropertyCategories)
            {
                bool isItemCat = false;
                bool isSP3DCat = false;
                bool isElemIdCat = false;
                bool isElemCat = false;
                bool isEntityHandleCat = false;

                string catName = cat.DisplayName;
                // Flags which category this is, so that only its own identifying property is
                // captured below; names are matched exactly.
                switch (catName)
                {
                    case "Item":
                        isItemCat = true;
                        break;
                    case "Element ID":
                        isElemIdCat = true;
                        break;
                    case "Element":
                        isElemCat = true;
                        break;
                    case "Entity Handle":
                        isEntityHandleCat = true;
                        break;
                    case "SmartPlant 3D":
                        isSP3DCat = true;
                        break;
                }

                Dictionary<string, string> keyValues;
                // Categories with the same display name share one value map, so their properties
                // merge.
                if (!propKeyValues.TryGetValue(catName, out keyValues))
                {
                    keyValues = new Dictionary<string, string>();
                    propKeyValues.Add(catName, keyValues);
                }

                foreach (DataProperty prop in cat.Properties)
                {
                    string val;
                    if (!getPropVal(prop, out val))
                        continue;

                    string key = prop.DisplayName;

                    // issue that some properties have the same name but different content
                    // for now just tack on the new value with the old
                    // it's fairly easy to split it up again on model side and parse into weighted values if need be
                    if (keyValues.ContainsKey(key))
                    {
                        // Example: the values "A" then "B" give "A | B"; a later "A" is found
                        // among the split parts and leaves the text unchanged.
                        string curVal = keyValues[key];
                        if (!curVal.Split(new[] { " | " }, StringSplitOptions.None).Contains(val))                     // hack to get around duplicate weighted values. shouldn't exist anymore in latest "1.4" versions
                            keyValues[key] = curVal + " | " + val;

                    }
                    else
                    {
                        // Only the first occurrence of a tracked key sets guid, spatialId,
                        // elementId, ifcGuidValue or entityHandle.
                        keyValues.Add(key, val);

                        // category specific properties we need to track
                        if (isItemCat)
                        {
                            if (key == "GUID")
                            {
                                guid = val;
                            }

                            else if (key == "Layer")
                            {
                            }

                        }
                        else if (isSP3DCat)
                        {
                            if (key == "SP3d Moniker")
                            {
                                spatialId = val;
                            }
                        }
                        else if (isElemIdCat)
                        {
                            if (key == "Value")
                            {
                                elementId = val;
                            }
                        }
                        else if (isElemCat)
                        {
                            // Case-insensitive, so spellings such as IFCGUID or IfcGuid also
                            // match.
                            if (key.ToLower() == "IfcGUID".ToLower())
                            {
                                ifcGuidValue = val;
                            }
                        }
                        else if (isEntityHandleCat)
                        {
                            if (key == "Value")
                            {
                                entityHandle = val;
                            }
                        }
                    }
                }
            }

            // Runs only for non-root items. nodeName prefers the SP3D moniker, then the entity
            // handle, then the element id, then the item name, and it feeds generated ids and
            // collision keys.
            if (itemId == Guid.Empty)
            {
                // Option 1, Use this GUID as object id only when the Value of "Element ID" is available.
                nodeName = spatialId ?? entityHandle ?? elementId ?? itemName(item);
                if (guid != null)
                {
                    // A GUID that cannot be parsed is logged, and the item gets no object.
                    if (!System.Guid.TryParse(guid, out itemId))
                    {
                        exporter.LogError("failed parsing GUID " + guid);
                        return System.Guid.Empty;
                    }

                    // When the item has a non-empty InstanceGuid that differs from the GUID
                    // property, the InstanceGuid wins and the mismatch is logged with the item's
                    // path.
                    if (item.InstanceGuid != System.Guid.Empty && itemId!= item.InstanceGuid )
                    {
                        string fullpath = fullObjectPathName(parentId) + "/" + itemName(item);
                        exporter.LogInfo(fullpath + " has different GUID and InstanceGuid");
                        itemId = item.InstanceGuid;
                    }

                    // option 5 guid
                    if (guidGenerationMode == 5)
                        itemId = exporter.MakeGuidFromText(itemId.ToString());
                }
                else
                {
                    // Option 2, Use this Instance Guid as object id when GUID is not available.
                    itemId = item.InstanceGuid;
                    // With neither a GUID nor an InstanceGuid, the id is made from the link
                    // fingerprint plus nodeName, and mode 5 re-hashing is not applied.
                    if (itemId == Guid.Empty)
                    {
                        // Option 3, generate valid new GUID as object id. use fingerprint link id plus path text
                        itemId = exporter.MakeGuidFromText(fingerprintStr + nodeName);
                    }
                    else
                    {
                        if (guidGenerationMode == 5)
                            itemId = exporter.MakeGuidFromText(itemId.ToString());
                    }
                }

                // itemUniqueId is chosen in this order: the IfcGUID converted to a standard Guid
                // string, then the raw GUID text, then the InstanceGuid, then the entity handle or
                // element id, which can leave it null.
                if (!getItemUniqueId(ifcGuidValue, ref itemUniqueId))
                {
                    if (!string.IsNullOrEmpty(guid))
                        itemUniqueId = guid;
                    else if (item.InstanceGuid != System.Guid.Empty)
                        itemUniqueId = item.InstanceGuid.ToString();
                    else
                        itemUniqueId = entityHandle ?? elementId;
                }

                // On a collision, the id is hashed again from the parent id plus nodeName. The
                // first collision for a key stores 0 and uses the key as it is, and later ones
                // append a counter, e.g. "<parent>Pipe", then "<parent>Pipe>>1", then
                // "<parent>Pipe>>2". If that id is taken too, both paths are logged and the item
                // is dropped.
                if (exporter.IdAlreadyExists(itemId))
                {
                    // is this really copases where will get a bunch of items with exact same attributes and content?
                    string combostring = parentId.ToString() + nodeName;
                    if (itemNamesInParent.ContainsKey(combostring))
                    {
                        int count = ++itemNamesInParent[combostring];
                        combostring = combostring + ">>" + count.ToString();
                    }
                    else
                        itemNamesInParent.Add(combostring, 0);

                    itemId = exporter.MakeGuidFromText(combostring);

                    if (exporter.IdAlreadyExists(itemId))
                    {
                        string curItem = fullObjectPathName(parentId) + "/" + itemName(item);
                        string conflictItem = fullObjectPathName(itemId); 

                        exporter.LogError("cannot create " + curItem + " - it has same guid as: " + conflictItem);
                        return System.Guid.Empty;
                    }

                  
                }
            }

            // Only categories selected in the exporter are written, and each key is written once
            // per category with its merged values.
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in propKeyValues)
            {
                if (!exporter.IsPropertyCategorySelected(pair.Key))
                    continue;

                foreach (KeyValuePair<string, string> propValue in pair.Value)
                {
                    exporter.AddObjectProperty(itemId, pair.Key, propValue.Key, propValue.Value);
                }
            }

            return itemId;
        }

        /// <summary>
        /// Returns true only when ifcGuidValue is non-empty and IfcGuidConverter.FromIfcGUID does
        /// not throw; on false, itemUniqueId is left as it was.
        /// </summary>
        private bool getItemUniqueId(string ifcGuidValue, ref string itemUniqueId)
        {
            bool success;

            if (!string.IsNullOrEmpty(ifcGuidValue))
            {
                try
                {
                    itemUniqueId = IfcGuidConverter.FromIfcGUID(ifcGuidValue).ToString();
                    success = true;
                }
                catch
                {
                    success = false;
                }
            }
            else
                return false;

            return success;
        }

        /// <summary>
        /// Joins the integer elements of a COM path array with "-", starting at the lower bound, or
        /// one element later in batch mode. Example: bounds 1..3 holding 4, 9, 2 give "4-9-2" for a
        /// single model and "9-2" in batch. The string is the key for meshHash and matrixHash.
        /// </summary>
        private string makePathString(Array a)
        {
            int lbound = isBatch ? a.GetLowerBound(0) + 1: a.GetLowerBound(0); //bound 0 when a single file is processed and bound 1 when processed with fed file
            int n = a.GetUpperBound(0) - lbound + 1;
            string[] ss = new string[n];
            for (int i = 0; i < n; ++i)
            {
                ss[i] = ((int)a.GetValue(lbound + i)).ToString();
            }
            return String.Join("-", ss);
        }
        
        /// <summary>
        /// Creates the exporter object for an item and links it to its parent. For geometry, it
        /// builds or reuses meshes keyed by the item's path and attaches them through child "frag"
        /// objects. The root returns the model id without creating an object.
        /// </summary>
        private Guid exportItem(ModelItem item, Guid parentId)
        {
            string itemUniqueId;

            Guid itemId = processItemProperties(item, parentId, out itemUniqueId);

            if (parentId == Guid.Empty)
                return itemId;

            string itemname = itemName(item);

            if (itemId == Guid.Empty )
            {
                exporter.LogError("no object was created for item: " + itemname);
                return Guid.Empty;
            }
            exporter.CreateObject(itemId, itemname);
            exporter.AddObjectToParent(itemId, parentId);

            // Set only when a unique id was found; the integer id is passed as -1.
            if (itemUniqueId != null)
                exporter.SetObjectSourceIntegerAndUniqueIds(itemId, -1, itemUniqueId);

            // Items without geometry stay plain grouping objects.
            if (!item.HasGeometry)
            {
                return itemId;
            }

            InwOaPath oPath = ComApiBridge.ToInwOaPath(item);

            // some items can have more than one item in path
            string modelPath = makePathString((Array)oPath.ArrayData);

          
            // The first item with this path generates the meshes. Later items whose path is a key,
            // either their own or one listed among an earlier item's fragment paths, reuse them.
            if (!meshHash.ContainsKey(modelPath))
            {
                Dictionary<Guid, Dictionary<Color, Guid>> guidMeshes = new Dictionary<Guid, Dictionary<Color, Guid>>();
                List<Guid> meshIds = new List<Guid>();

                HashSet<string> fragmentPaths = new HashSet<string>();

                foreach (InwOaFragment3 frag in oPath.Fragments())
                {
                    string modelFragmentPath = makePathString((Array)frag.path.ArrayData);
                    fragmentPaths.Add(modelFragmentPath);
                }

                // With no fragments, nothing is cached, so a later item with this path checks
                // again.
                if (fragmentPaths.Count == 0)
                    return itemId;

                bool isShared = fragmentPaths.Count > 1;

                // Single-path case: all fragments are merged into one mesh whose id is hashed from
                // itemId + "mesh".
                if (!isShared)
                {
                    // must be base on blend fragment
                    meshIds.Add(exporter.MakeGuidFromText(itemId.ToString() + "mesh"));
                }

                bool anyInstancingMesh = false;
                // i counts only the fragments whose path equals modelPath, so it indexes the
                // matrices stored under modelPath and, in the multi-path case, the meshIds slots.
                int i = -1;
                
                // will be intance most of the time for sp3d
                foreach (InwOaFragment3 frag in oPath.Fragments())
                {
                    string modelFragmentPath = makePathString((Array)frag.path.ArrayData);

                    // The COM matrix array is read at indices 1 to 16, filling M11 to M44 row by
                    // row.
                    Array InstanceMatrix = (Array)((InwLTransform3f3)frag.GetLocalToWorldMatrix()).Matrix;
                    // transform
                    Matrix curmat = new Matrix
                    {
                        M11 = (double)InstanceMatrix.GetValue(1),
                        M12 = (double)InstanceMatrix.GetValue(2),
                        M13 = (double)InstanceMatrix.GetValue(3),
                        M14 = (double)InstanceMatrix.GetValue(4),
                        M21 = (double)InstanceMatrix.GetValue(5),
                        M22 = (double)InstanceMatrix.GetValue(6),
                        M23 = (double)InstanceMatrix.GetValue(7),
                        M24 = (double)InstanceMatrix.GetValue(8),
                        M31 = (double)InstanceMatrix.GetValue(9),
                        M32 = (double)InstanceMatrix.GetValue(10),
                        M33 = (double)InstanceMatrix.GetValue(11),
                        M34 = (double)InstanceMatrix.GetValue(12),
                        M41 = (double)InstanceMatrix.GetValue(13),
                        M42 = (double)InstanceMatrix.GetValue(14),
                        M43 = (double)InstanceMatrix.GetValue(15),
                        M44 = (double)InstanceMatrix.GetValue(16)
                    };

                        List<Matrix> mats;
                        // Each fragment's matrix is stored under its own path, including other
                        // paths, so a later item with that path finds its matrices here when it
                        // reuses the cached meshes.
                        if (!matrixHash.TryGetValue(modelFragmentPath, out mats))
                        {
                            mats = new List<Matrix>();
                            matrixHash.Add(modelFragmentPath, mats);
                        }
                        mats.Add(curmat);


                        // bug in Navisworks API. If GenerateSimplePrimitives is called twice it looses the first argument the second time so have to split fragments up
                        if (modelFragmentPath == modelPath)
                    {
                        ++i;
                        // Multi-path case: each fragment at modelPath gets its own mesh id hashed
                        // from itemId + "frag-" + i. Its geometry is generated untransformed, and
                        // the fragment's matrix is applied to the frag object later.
                        if (isShared)
                        {
                            // handle materials
                            Guid meshId = exporter.MakeGuidFromText(itemId.ToString() + "frag-" + i.ToString());
                            if (!guidMeshes.ContainsKey(meshId))
                            {
                                guidMeshes.Add(meshId, new Dictionary<Color, Guid>());
                            }

                            Dictionary<Color, Guid> currentGuidMap = guidMeshes[meshId];
                            CallBackGeometryListener listener = new CallBackGeometryListener(exporter, meshId, currentGuidMap );
                            frag.GenerateSimplePrimitives(Autodesk.Navisworks.Api.Interop.ComApi.nwEVertexProperty.eNORMAL, listener);

                            if (currentGuidMap.Count > 0)
                            {
                                // Every colour sub-mesh is exported, the primary one among them.
                                foreach (Guid colorMeshId in currentGuidMap.Values)
                                    exporter.ExportMesh(colorMeshId);
                            }
                            else
                                meshId = System.Guid.Empty;

                            // A fragment that produced no geometry stores Guid.Empty in its slot.
                            meshIds.Add(meshId);
                        }
                        else
                        {
                            // instancing mesh
                            Guid meshId = meshIds.First();
                            // Every single-path fragment uses the one mesh id added above, so
                            // their geometry collects in the same colour map.
                            if (!guidMeshes.ContainsKey(meshId))
                            {
                                guidMeshes.Add(meshId, new Dictionary<Color, Guid>());
                            }


                            Dictionary<Color, Guid> currentGuidMap = guidMeshes[meshId];
                            CallBackGeometryListener listener = new CallBackGeometryListener(exporter, meshId, currentGuidMap);

                            // Vertices are moved by the i-th matrix at modelPath, so the merged
                            // mesh already holds world positions and its frag objects get no
                            // transform.
                            listener.SetVertTransform(mats[i]);
                            frag.GenerateSimplePrimitives(Autodesk.Navisworks.Api.Interop.ComApi.nwEVertexProperty.eNORMAL, listener);

                            if (currentGuidMap.Count > 0)
                            {
                                anyInstancingMesh = true;
                            }
                        }


                    }




                }

                // not sure if this is still valid
                if (!isShared)
                {
                    // The merged mesh is exported once, after all fragments. With no geometry, its
                    // slot becomes Guid.Empty, so no frag object is made for it.
                    if (anyInstancingMesh)
                    {
                        foreach (Guid meshId in guidMeshes[meshIds.First()].Values)
                        {
                            exporter.ExportMesh(meshId);
                        }
                    }
                    else
                    {
                        meshIds[0] = Guid.Empty;
                    }
                }

                // Every fragment path of the item gets the same mesh list and shared flag, which
                // is what lets items at those paths reuse these meshes.
                foreach (string key in fragmentPaths)
                {
                    List<KeyValuePair<Guid, Dictionary<Color, Guid>>> newValue = new List<KeyValuePair<Guid, Dictionary<Color, Guid>>>();
                    foreach( Guid meshId in meshIds )
                    {
                        // A fragment with no mesh keeps an empty slot, so each mesh's index stays
                        // its fragment's matrix index.
                        KeyValuePair<Guid, Dictionary<Color, Guid>> pair = new KeyValuePair<Guid, Dictionary<Color, Guid>>(meshId, meshId == Guid.Empty ? null : guidMeshes[meshId]);
                        newValue.Add(pair);
                    }
                    meshHash.Add(key, newValue);
                    isSharedHash.Add(key, isShared );

                }
            }


            // Transforms are set on frag objects when the cached entry has several slots or came
            // from the multi-path case; a single merged mesh already holds world coordinates.
            bool pass = meshHash[modelPath].Count > 1 || isSharedHash[modelPath ];
            int fragCount = -1;
            bool exportAppeance = false;
            List < Guid > exportedFrags = new List< Guid >();

            // Materials
            foreach (KeyValuePair<Guid, Dictionary<Color, Guid>> meshData in meshHash[modelPath])
            {
                // hack if there is mesh computed
                ++fragCount;

                // fragCount is increased before the empty check, so it stays equal to the slot
                // index and picks the matching matrix.
                if (meshData.Key == Guid.Empty)
                    continue;

                foreach (KeyValuePair<Color, Guid> pColor in meshData.Value)
                {
                    Color ccolor = pColor.Key;
                    Guid cmeshid = pColor.Value;
                    // The frag id combines itemId and the sub-mesh id, so items that share a mesh
                    // each get their own frag object.
                    Guid fragId = exporter.MakeGuidFromText(itemId.ToString() + cmeshid.ToString());

                    // A sub-mesh with an empty colour gets the item's appearance colour below,
                    // while a coloured one takes its own colour now.
                    if (ccolor.IsEmpty)
                    {
                        exporter.CreateObject(fragId, "frag");
                        exportedFrags.Add(fragId);
                    }
                    else
                    {
                        exporter.CreateObject(fragId, "frag " + ccolor.ToString());
                        exporter.SetObjectColor(fragId, ccolor);
                        exportAppeance = true;
                    }
                    exporter.SetObjectWithMesh(fragId, cmeshid);
                    exporter.AddObjectToParent(fragId, itemId);
                    if (pass)
                    {
                        exporter.SetObjectTransform(fragId, matrixHash[modelPath][fragCount]);
                    }
                }
            }

            // When some frags have no colour of their own, the item's geometry colour is used. It
            // goes on those frags only if other frags carry their own colours, and on the item
            // object otherwise.
            if (exportedFrags.Count > 0)
            {
                NavisMaterial mat = getAppearenceColor(item);
                if (mat != null)
                {
                    Color ncolor = mat.Color;
                    if (exportAppeance)
                    {
                        foreach (Guid frag in exportedFrags)
                        {
                            exporter.SetObjectColor(frag, ncolor);
                        }
                    }
                    else
                    {
                        exporter.SetObjectColor(itemId, ncolor);
                    }
                }
            }


            return itemId;
        }

    }
}
