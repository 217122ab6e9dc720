/*
 * Defines the JSON message base shared by the collaboration commands and the canvas-view command.
 * RemoCommand carries the sender, session and command_type. Serialize writes any subclass as JSON,
 * and Deserialize reads command_type first to pick the subclass to rebuild. Grasshopper objects
 * travel as XML: SerializeComponent and DeserializeComponent round-trip one object's own state,
 * while ArchiveComponent wraps an object in a document archive that
 * ExtractArchiveObjectsToDocument unpacks under the same node name, skipping GUIDs already
 * present. RemoCanvasView stores the average pivot of some objects plus a zoom, and Execute
 * animates the active canvas toward them.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using Newtonsoft.Json;
using GH_IO.Serialization;
using System.Linq;
using RemoSharpRhino.UI;
using Rhino;
using Eto.Forms;
using DialogResult = Rhino.UI.ShowMessageResult;
using Rhino.UI;
using System.Windows.Forms;
using System.Collections.Generic;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI;
using Rhino.Display;
using Grasshopper.Kernel.Parameters;
using System.Linq.Expressions;
using System.Reflection;
using Grasshopper;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;

namespace RemoSharpRhino.RemoCommand
{
    public class RemoCanvasView : RemoCommand
    {
        /// <summary>
        /// Mean of the given objects' pivots, computed at construction; Execute moves the viewport
        /// mid point here.
        /// </summary>
        public PointF focusPoint;
        /// <summary>
        /// Instance GUIDs of the objects passed to the constructor, in their original order.
        /// </summary>
        public List<Guid> selectedObjs;

        public float zoomLevel;

        public RemoCanvasView() { } // for deserialization
        public RemoCanvasView(string username, string session_id, List<IGH_DocumentObject> objs, float zoomLevel)
        {
            this.username = username;
            this.session_id = session_id;
            command_type = CommandType.CanvasViewport;

            selectedObjs = objs.Select(obj => obj.InstanceGuid).ToList();
            // Example: pivots (0,0) and (100,50) give a focus point of (50,25).
            focusPoint = GetAverageFocusPoint(objs.Select(obj => obj.Attributes.Pivot).ToList());
            this.zoomLevel = zoomLevel;
        }

        /// <summary>
        /// Steps the active canvas from its current mid point and zoom to focusPoint and zoomLevel,
        /// setting each frame's values, pausing, then repainting; the calling thread is blocked for
        /// the whole animation.
        /// </summary>
        public void Execute()
        {
            // middlePoint are the coordinates
            PointF start = Grasshopper.Instances.ActiveCanvas.Viewport.MidPoint;
            float startZoom = Grasshopper.Instances.ActiveCanvas.Viewport.Zoom;

            // animation settings
            int durationMs = 250; // duration of the animation in milliseconds
            int frames = 40;      // number of frames for the animation

            // Calculate intermediate points
            List<PointF> intermediatePoints = GetMidPoints(start, focusPoint, frames);
            List<float> intermediateZoom = GetMidPoints(startZoom, zoomLevel, frames);

            for (int i = 0; i < intermediatePoints.Count; i++)
            {
                Grasshopper.Instances.ActiveCanvas.Viewport.MidPoint = intermediatePoints[i];
                Grasshopper.Instances.ActiveCanvas.Viewport.Zoom = intermediateZoom[i];

                // Integer division: 250 / 40 gives 6 ms per frame, so the 40 pauses total about
                // 240 ms.
                Thread.Sleep(durationMs / frames);
                var canvas = Grasshopper.Instances.ActiveCanvas;

                // safe repainting if run from non-UI thread
                if (canvas.InvokeRequired)
                {
                    // Control.Invoke waits for the UI thread, so each frame is repainted before
                    // the next values are set.
                    canvas.Invoke(new Action(() => canvas.Refresh()));
                }
                else
                {
                    canvas.Refresh();
                }
            }
        }

        /// <summary>
        /// Returns steps evenly spaced points including both ends, point i being from + (to - from)
        /// * i / (steps - 1); from (0,0) to (10,20) in 3 steps gives (0,0), (5,10), (10,20).
        /// </summary>
        public static List<PointF> GetMidPoints(PointF from, PointF to, int steps)
        {
            var points = new List<PointF>();
            for (int i = 0; i < steps; i++)
            {
                float x = from.X + (to.X - from.X) * i / (steps - 1);
                float y = from.Y + (to.Y - from.Y) * i / (steps - 1);
                points.Add(new PointF(x, y));
            }
            return points;
        }

        /// <summary>
        /// Scalar form used for zoom: from 1 to 2 in 5 steps gives 1, 1.25, 1.5, 1.75, 2.
        /// </summary>
        public static List<float> GetMidPoints(float from, float to, int steps)
        {
            var points = new List<float>();
            for (int i = 0; i < steps; i++)
            {
                float x = from + (to - from) * i / (steps - 1);
                points.Add(x);
            }
            return points;
        }

        public static PointF GetAverageFocusPoint(List<PointF> points)
        {
            float x = 0, y = 0;
            foreach (PointF point in points)
            {
                x += point.X;
                y += point.Y;
            }
            return new PointF(x / points.Count, y / points.Count);
        }

    }

    #region Base

    /// <summary>
    /// Public fields are what Newtonsoft.Json writes and reads, so renaming one changes the message
    /// format.
    /// </summary>
    public abstract class RemoCommand
    {
        /// <summary>
        /// Deserialize reads this before anything else to choose the subclass; each subclass
        /// constructor sets its own value.
        /// </summary>
        public CommandType command_type;
        public string username;
        public string session_id;
        /// <summary>
        /// Set from RemoSharpWindow.RemoSharpVersion whenever an instance is constructed; when
        /// deserializing, a value present in the JSON replaces it.
        /// </summary>
        public string remosharp_version = RemoSharpWindow.RemoSharpVersion;
        protected RemoCommand()
        {
        }

        #region Serialization
        /// <summary>
        /// Writes the runtime subclass with all its public fields; an exception is logged and an
        /// empty string is returned instead.
        /// </summary>
        public string Serialize()
        {
            try
            {
                return JsonConvert.SerializeObject(this);
            }
            catch (Exception ex)
            {
                Utilities.Log("Error setting command type: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns null for the window's disconnect message and for command types that have no case
        /// below; JSON without command_type, or with a null one, throws InvalidOperationException.
        /// </summary>
        public static RemoCommand Deserialize(string json)
        {
            if (json.Equals(RemoSharpWindow.DISCONNECT_MESSAGE)) return null;
            Dictionary<string, object> jsonData =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            if (!jsonData.TryGetValue("command_type", out object typeValue) || typeValue == null)
            {
                throw new InvalidOperationException("Missing 'Type' field");
            }

            string typeString = typeValue.ToString();
            // Enum.Parse accepts either the member name or its numeric text, so command_type works
            // whether it was written as a number or a name.
            CommandType type = (CommandType)Enum.Parse(typeof(CommandType), typeString);

            switch (type)
            {
                case CommandType.WireAddOrRemove:
                    return JsonConvert.DeserializeObject<RemoWire>(json);
                case CommandType.ObjectAdd:
                    return JsonConvert.DeserializeObject<RemoCreate>(json);
                case CommandType.ObjectDelete:
                    return JsonConvert.DeserializeObject<RemoDelete>(json);
                case CommandType.LifeCycle:
                    return JsonConvert.DeserializeObject<RemoLifeCycle>(json);
                case CommandType.ObjectMove:
                    return JsonConvert.DeserializeObject<RemoMove>(json);
                case CommandType.ObjectUpdate:
                    return JsonConvert.DeserializeObject<RemoUpdateObject>(json);
                case CommandType.CanvasViewport:
                    return JsonConvert.DeserializeObject<RemoCanvasView>(json);
                case CommandType.RemoButton:
                    return JsonConvert.DeserializeObject<RemoParamButton>(json);
                case CommandType.RemoParameter:
                    return JsonConvert.DeserializeObject<RemoParameter>(json);
                case CommandType.Select:
                    return JsonConvert.DeserializeObject<RemoSelect>(json);
                case CommandType.Mouse:
                    return JsonConvert.DeserializeObject<RemoMouse>(json);
                case CommandType.Information:
                    return JsonConvert.DeserializeObject<RemoInfo>(json);
                case CommandType.Undo:
                    return JsonConvert.DeserializeObject<RemoUndo>(json);

                default:
                    // Handle unknown or unsupported command types
                    Utilities.Log($"RemoCommand Type is not supported {type}");
                    return null;
            }
        }

        /// <summary>
        /// Captures one object's own state as GH_IO XML; DeserializeComponent reads the same format
        /// back into an existing instance.
        /// </summary>
        public static string SerializeComponent(IGH_DocumentObject component)
        {
            GH_LooseChunk chunk = new GH_LooseChunk(null);
            component.Write(chunk);
            return chunk.Serialize_Xml();
        }

        /// <summary>
        /// Serializes a Grasshopper component into an XML string using GH_Archive.
        /// </summary>
        /// <param name="component">The Grasshopper component to serialize.</param>
        /// <returns>The serialized XML representation of the component.</returns>
        public static string ArchiveComponent(GH_Document doc, IGH_DocumentObject component)
        {
            var archive = new GH_Archive();
            // The node name must match the one ExtractArchiveObjectsToDocument passes to
            // ExtractObject, or nothing is found there.
            var writer = archive.CreateTopLevelNode(RemoSharpArchiveNodeName);
            // Writes the document restricted to this single object, so the XML can rebuild it
            // inside another document.
            doc.Write(writer, new List<IGH_DocumentObject> { component });

            return archive.Serialize_Xml();
        }

        /// <summary>
        /// Overwrites an existing object's state from SerializeComponent XML; a failure is logged
        /// and gives false rather than an exception.
        /// </summary>
        public static bool DeserializeComponent(IGH_DocumentObject component, string xml)
        {
            try
            {
                GH_LooseChunk chunk = new GH_LooseChunk(null);
                chunk.Deserialize_Xml(xml);
                component.Read(chunk);
                return true;
            }
            catch (Exception ex)
            {
                Utilities.Log("Error deserializing component: " + ex.Message);
                return false;
            }
        }

        public static string RemoSharpArchiveNodeName = "remosharp_archive";

        /// <summary>
        /// Iterate over received Archive-Xmls and extract them into the given Grasshopper document.
        /// </summary>
        /// <param name="doc">Grasshopper Document to put them in.</param>
        /// <param name="xmls">Xml strings to be extracted.</param>
        /// <returns>true, if successfull.</returns>
        public static bool ExtractArchiveObjectsToDocument(GH_Document doc, RemoSharpWindow sender, string[] xmls, Guid[] guids)
        {
            try
            {
                // old ones that already exist
                HashSet<Guid> existingGUIDs = new HashSet<Guid>();
                // GUIDs already in the target document; their XML is dropped so those objects are
                // not added a second time.
                foreach (IGH_DocumentObject doc_obj in doc.Objects)
                {
                    existingGUIDs.Add(doc_obj.InstanceGuid);
                }

                // filter out, keep only new ones
                Dictionary<Guid, string> GUID_XMLDict = GetFilteredGuidXmlDictionary(guids, xmls, existingGUIDs);

                // create a temporary document, since we cant just place the archive object in the current one
                GH_Document tmp_doc = new GH_Document();
                // One archive is reused: each XML is loaded into it and its objects extracted into
                // tmp_doc before the next XML is loaded.
                GH_Archive tmp_archive = new GH_Archive();
                // all objects in xml
                foreach (string xml in GUID_XMLDict.Values)
                {
                    tmp_archive.Deserialize_Xml(xml);
                    tmp_archive.ExtractObject(tmp_doc, RemoSharpArchiveNodeName);
                }

                // take all objects from temporary doc and put it into real doc
                doc.MergeDocument(tmp_doc, true, true);


                // get all the ids for pivot, selection etc. 
                IEnumerable<IGH_DocumentObject> extractedObjects = from o in GUID_XMLDict.Keys select doc.FindObject(o, false);

                // mark them as unselected in the document
                var allObjs = extractedObjects
                    .ToDictionary(o => o, o => false);
                // extractedObjects is a deferred query, so FindObject runs against the merged
                // document here and again in the loop below; each found object is mapped to false,
                // meaning unselected.
                Utilities.UpdateSelectionStates(allObjs);

                // manage their events again
                foreach (var doc_obj in extractedObjects)
                {
                    sender.ManageObjectEventSubscription(true, doc_obj);
                }

                return true;
            }
            catch (Exception ex)
            {
                Utilities.Log("Error de-archiving components: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Create a filtered dictionary from guids and xmls for arrays of equal size. Filters out
        /// existing guids and their xmls that were there before.
        /// </summary>
        /// <param name="guids">Guid array to be paired with xmls.</param>
        /// <param name="xmls">XML string array to be paired with guids.</param>
        /// <param name="existingGuids">Guids that already exist</param>
        public static Dictionary<Guid, string> GetFilteredGuidXmlDictionary(
            Guid[] guids, string[] xmls, IEnumerable<Guid> existingGuids)
        {
            // Copied into a HashSet so every membership test is a hash lookup whatever collection
            // the caller passes.
            var existing = new HashSet<Guid>(existingGuids);
            var dict = new Dictionary<Guid, string>(guids.Length);

            // xmls is read at the same index as guids, so it must be at least as long; guids [A,
            // B, C] with B existing gives {A: xmls[0], C: xmls[2]}, and a GUID repeated in guids
            // keeps its last XML.
            for (int i = 0; i < guids.Length; i++)
            {
                var guid = guids[i];
                if (!existing.Contains(guid))
                {
                    dict[guid] = xmls[i];
                }
            }

            return dict;
        }
        /// <summary>
        /// Creates an instance through the parameterless constructor of the type named by an
        /// assembly-qualified name; logs and returns null when the type cannot be resolved, is not
        /// a class, or is abstract.
        /// </summary>
        public static object CreateInstanceFromAssemblyQualifiedName(string assemblyQualifiedName)
        {
            // Get the type from the fully qualified name
            Type type = Type.GetType(assemblyQualifiedName);

            if (type == null)
            {
                Utilities.Log("Type '" + assemblyQualifiedName + "' could not be loaded.");
                return null;
            }

            // Check if the type is a class and not abstract
            if (!type.IsClass || type.IsAbstract)
            {
                Utilities.Log("Type '" + assemblyQualifiedName + "' is not a valid class type.");
                return null;
            }

            // Create an instance of the type (using the parameterless constructor)
            return Activator.CreateInstance(type);
        }
        #endregion
    }
    #endregion
}
