using Grasshopper.Kernel;
using System;
using System.Linq;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using RemoSharpRhino.UI;
using Rhino;
using System.Collections.Generic;

namespace RemoSharpRhino.RemoCommand
{

    /// <summary>
    /// Keeps the order of params connected to one param guid, for rebuilding wires.
    /// </summary>
    public class WireHistory
    {
        public Guid paramGuid;

        /// <summary>
        /// This should always be sorted by ascending order of param index. 
        /// </summary>
        public List<IGH_Param> paramObjects;

        public WireHistory(Guid outputGuid, List<IGH_Param> paramObjects)
        {
            paramGuid = outputGuid;
            this.paramObjects = paramObjects;
        }
    }

    public class RemoCreate : RemoCommand
    {
        public string[] instanciation_types;
        public Guid[] object_guids;
        public string[] sync_xml;
        public string[] build_xml;

        public RemoCreate() {}
        /// <summary>
        /// new_objects is enumerated four times. All four arrays stay index-aligned only if the
        /// enumeration yields the same order each time.
        /// </summary>
        public RemoCreate(string username, string session_id, GH_Document document, IEnumerable<IGH_DocumentObject> new_objects)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.ObjectAdd;

            this.object_guids = new_objects.Select(obj => obj.InstanceGuid).ToArray();
            // need this aswell, when recognizing
            this.instanciation_types = new_objects.Select(obj => obj.GetType().FullName).ToArray();
            /// <remarks> Without this chunk, the ConvexHull function has a stroke, 
            /// and Divide Surface miraculously becomes Surface Frame..</remarks>
            this.sync_xml = new_objects.Select(obj => RemoCommand.SerializeComponent(obj)).ToArray();
            this.build_xml = new_objects.Select(obj => RemoCommand.ArchiveComponent(document, obj)).ToArray();

        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
            // Runs in the scheduled solution callback. Document event handlers are off while the
            // archive is applied, so the objects added here are not handled as local edits.
            document.ScheduleSolution(1, doc =>
            {
                sender.ManageDocumentEventSubscription(false);
                RemoCommand.ExtractArchiveObjectsToDocument(document, sender, build_xml, object_guids);
                // Wires are refreshed after all objects exist, so connections between objects in
                // the same batch can resolve.
                Utilities.UpdateWires(document);
                sender.ManageDocumentEventSubscription(true);
            });
        }

        /// <summary>
        /// Single-object variant of the per-type path in RecognizeAndMakeMulti. It adds directly to
        /// thisDoc.
        /// </summary>
        public static void RecognizeAndMake(string typeName, string xml, GH_Document thisDoc)
        {
            Type type = Type.GetType(typeName);
            // for Objects without full namespace specification, i.e. Scripting Components
            if (type == null)
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var assembly in assemblies)
                {
                    if (type == null)
                    {
                        // The first loaded assembly that defines the name wins. Later ones are not
                        // consulted once type is set.
                        type = assembly.GetType(typeName);
                    }
                }
            }
            // Only document objects are created; a type that is not loaded here is skipped
            if (!typeof(IGH_DocumentObject).IsAssignableFrom(type)) return;

            // Create the new object
            IGH_DocumentObject newObject = (IGH_DocumentObject)Activator.CreateInstance(type);
            // Attributes must exist before Read, because the chunk carries layout data.
            newObject.CreateAttributes();

            // Check if newObject is IGH_Param or IGH_Component
            if (newObject is IGH_Component newComponent)
            {
                RemoCommand.DeserializeComponent(newComponent, xml);
                // Reconnects the component's params to their owner after their state was replaced
                // by Read.
                newComponent.Params.RepairParamAssociations();
                thisDoc.AddObject(newComponent, false, Int32.MaxValue);
            }
            else
            {
                RemoCommand.DeserializeComponent(newObject, xml);
                thisDoc.AddObject(newObject, false, Int32.MaxValue);
            }

        }

        /// <summary>
        /// instanciation_types, object_guids and sync_xml are parallel arrays of equal length.
        /// </summary>
        public static void RecognizeAndMakeMulti(RemoCreate remoCreate, GH_Document thisDoc)
        {
            // create temp doc
            GH_Document tempDoc = new GH_Document();

            // all objects in xml
            for (int i = 0; i < remoCreate.instanciation_types.Length; i++)
            {
                // GH may have already added object due to IGH_Param conversion, so we only deserialize.
                IGH_DocumentObject preconvertedObj = thisDoc.FindObject(remoCreate.object_guids[i], false);
                // An object that is already present is only re-read from its chunk and is not
                // added again.
                if (preconvertedObj != null)
                {
                    RemoCommand.DeserializeComponent(preconvertedObj, remoCreate.sync_xml[i]);
                }
                else
                {
                    Type type = Type.GetType(remoCreate.instanciation_types[i]);
                    // for Objects without full namespace specification, i.e. Scripting Components
                    if (type == null)
                    {
                        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                        foreach (var assembly in assemblies)
                        {
                            if (type == null)
                            {
                                type = assembly.GetType(remoCreate.instanciation_types[i]);
                            }
                        }
                    }
                    // Only document objects are created; a type that is not loaded here is skipped
                    if (!typeof(IGH_DocumentObject).IsAssignableFrom(type)) continue;

                    // Create the new object
                    IGH_DocumentObject newObject = (IGH_DocumentObject)Activator.CreateInstance(type);
                    newObject.CreateAttributes();

                    // Check if newObject is IGH_Param or IGH_Component
                    if (newObject is IGH_Component newComponent)
                    {
                        // GH converts it internally now and will take care of Param
                        RemoCommand.DeserializeComponent(newComponent, remoCreate.sync_xml[i]);
                        newComponent.Params.RepairParamAssociations();
                        thisDoc.AddObject(newComponent, false, Int32.MaxValue);
                    }
                    else
                    {
                        // any other object goes through the temp doc, which is merged below
                        RemoCommand.DeserializeComponent(newObject, remoCreate.sync_xml[i]);
                        tempDoc.AddObject(newObject, false, Int32.MaxValue);
                    }
                }

            }

            // its important this gets done in additional loop, since in every iteration objects can get converted to component
            foreach (IGH_DocumentObject obj in tempDoc.Objects)
            {
                RemoCommand.DeserializeComponent(obj, remoCreate.sync_xml[remoCreate.object_guids.ToList().IndexOf(obj.InstanceGuid)]);
            }

            // now merge the doc
            thisDoc.MergeDocument(tempDoc, true, true);
            // The temporary document is not used after the merge, so it is disposed here.
            tempDoc.Dispose();

        }
    }

    public class RemoDelete : RemoCommand
    {

        public Guid[] object_guids;
        public Guid[] affected_recipient_guids;
        public RemoDelete() { }
        public RemoDelete(string username, string session_id, IEnumerable<IGH_DocumentObject> deleted_objs, IEnumerable<Guid> affectedRecipientGuids = null)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.ObjectDelete;
            this.object_guids = deleted_objs.Select(o => o.InstanceGuid).ToArray();
            // The constructor never leaves this null (null becomes an empty array), but after
            // deserialization it is null if the field is absent.
            this.affected_recipient_guids = affectedRecipientGuids is not null ? affectedRecipientGuids.Distinct().ToArray() : Array.Empty<Guid>();
        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
            // Guids with no matching object are ignored, so deleting an object that is already
            // gone has no effect.
            document.ScheduleSolution(1, doc =>
            {
                List<IGH_DocumentObject> objectsToDelete = new List<IGH_DocumentObject>();
                // Retrieve each IGH_DocumentObject by its GUID
                foreach (Guid guid in object_guids)
                {
                    IGH_DocumentObject obj = doc.FindObject(guid, false);
                    if (obj is not null)
                    {
                        objectsToDelete.Add(obj);
                    }
                }
                sender.ManageDocumentEventSubscription(false);
                // Event handling is paused around the removal so the deletion is not handled as a
                // local edit.
                doc.RemoveObjects(objectsToDelete, false);
                sender.ManageDocumentEventSubscription(true);
            });
        }

        public class ObjectChangeCommand : RemoCommand
        {
            public Guid[] object_guids;
            /// <summary>
            /// When the object is found, this holds two slots (before, after), with the second left
            /// empty. When it is missing, it holds a single empty slot.
            /// </summary>
            public string[] xml_data; // [xml_before, xml_after]
            public ObjectChangeCommand() { }
            public ObjectChangeCommand(string username, string session_id, GH_Document doc, Guid guid)
            {

                this.username = username;
                this.session_id = session_id;
                this.object_guids = new Guid[] { guid };
                this.command_type = CommandType.ObjectChange;

                IGH_DocumentObject obj = doc.FindObject(guid, false);
                if (obj != null)
                {
                    this.xml_data = new string[2];
                    xml_data[0] = RemoCommand.SerializeComponent(obj);
                    xml_data[1] = "";
                }
                else
                {
                    Utilities.Log($"Component with id {guid} not found in the document.");
                    xml_data = new string[] { "" };
                }
            }
        }
    }
}
