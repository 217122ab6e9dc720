/*
 * Sends a wire change between two Grasshopper objects. The sender captures both objects'
 * serialized state and archive XML. The receiver rebuilds either object if it is missing, then
 * reapplies each object's state while keeping its output wires. RelinkComponentWires is shared
 * with the update command: it records who listens to an object's outputs, deserializes the object,
 * and reconnects those listeners. All edits happen in a scheduled solution with document events
 * switched off.
 */
using Grasshopper.Kernel;
using RemoSharpRhino.UI;

namespace RemoSharpRhino.RemoCommand
{
    public class RemoWire : RemoCommand
    {
        /// <summary>
        /// Index 0 is the source object and index 1 is the target, in the same order in every
        /// array.
        /// </summary>
        public Guid[] object_guids;
        public string[] instanciation_types;
        public string[] sync_xml;
        public string[] build_xml;

        public RemoWire() { }

        public RemoWire(string username, string session_id, GH_Document doc, Guid guid1, Guid guid2)
        {
            this.username = username;
            this.session_id = session_id;
            this.object_guids = new[] { guid1, guid2 };
            this.instanciation_types = new string[2];
            this.command_type = CommandType.WireAddOrRemove;

            // update wires between objects
            IGH_DocumentObject comp1 = doc.FindObject(guid1, false);
            IGH_DocumentObject comp2 = doc.FindObject(guid2, false);

            // Both objects must be found for any XML to be captured. If either is missing, no XML
            // is captured for either one.
            if (comp1 is not null && comp2 is not null)
            {
                this.sync_xml = new string[2];
                this.build_xml = new string[2];

                this.sync_xml[0] = SerializeComponent(comp1);
                this.sync_xml[1] = SerializeComponent(comp2);
                this.build_xml[0] = ArchiveComponent(doc, comp1);
                this.build_xml[1] = ArchiveComponent(doc, comp2);
                this.instanciation_types[0] = comp1.GetType().FullName;
                this.instanciation_types[1] = comp2.GetType().FullName;
            }
            else
            {
                Utilities.Log($"Component with id {guid1} not found in the document.");
                Utilities.Log($"Component with id {guid2} not found in the document.");
                // Only sync_xml gets placeholder entries here. build_xml stays unassigned and both
                // type names stay null.
                this.sync_xml = new[] { "", "" };
            }
        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
            // Both lookups run when Execute is called, before the scheduled callback. The callback
            // then works on these captured references.
            IGH_DocumentObject sourceComp = document.FindObject(object_guids[0], false);
            IGH_DocumentObject targetComp = document.FindObject(object_guids[1], false);
            string xmlData1 = sync_xml[0];
            string xmlData2 = sync_xml[1];

            document.ScheduleSolution(1, doc =>
            {
                sender.ManageDocumentEventSubscription(false);

                Dictionary<IGH_DocumentObject, bool> cached_states = new Dictionary<IGH_DocumentObject, bool>();

                try
                {
                    // add the update element to the document first
                    if (sourceComp is null)
                    {
                        // A missing source is rebuilt from its archive XML under its original id
                        // and recorded as unselected. The target is handled the same way below.
                        RemoCommand.ExtractArchiveObjectsToDocument(document, sender, new[] { build_xml[0] }, new[] { object_guids[0] });

                        sourceComp = document.FindObject(object_guids[0], false);

                        if (!cached_states.ContainsKey(sourceComp))
                            cached_states.Add(sourceComp, false);
                    }

                    if (targetComp is null)
                    {
                        RemoCommand.ExtractArchiveObjectsToDocument(document, sender, new[] { build_xml[1] }, new[] { object_guids[1] });

                        targetComp = document.FindObject(object_guids[1], false);

                        if (!cached_states.ContainsKey(targetComp))
                            cached_states.Add(targetComp, false);
                    }

                    if (sourceComp != null)
                    {
                        // The first entry for an object wins, so a newly created object keeps the
                        // false recorded above.
                        if (!cached_states.ContainsKey(sourceComp))
                            cached_states.Add(sourceComp, sourceComp.Attributes.Selected);

                        // The source is processed before the target, so the target's recipients
                        // are reattached after the source already has its new state.
                        RelinkComponentWires(sourceComp, xmlData1, document);
                    }
                    if (targetComp != null)
                    {
                        if (!cached_states.ContainsKey(targetComp))
                            cached_states.Add(targetComp, targetComp.Attributes.Selected);

                        RelinkComponentWires(targetComp, xmlData2, document);
                    }


                    // Proxy sources and parameter associations are repaired again for both objects
                    // after both have been deserialized. This covers links between the two that
                    // could not resolve while only one was updated.
                    var sourceComponent = sourceComp as IGH_Component;
                    if (sourceComponent is not null)
                    {
                        foreach (IGH_Param inputParam in sourceComponent.Params.Input)
                        {
                            inputParam.RelinkProxySources(document);
                        }
                        sourceComponent.Params.RepairProxyParams(document);
                        sourceComponent.Params.RepairParamAssociations();
                    }
                    var targetComponent = targetComp as IGH_Component;
                    if (targetComponent is not null)
                    {
                        foreach (IGH_Param inputParam in targetComponent.Params.Input)
                        {
                            inputParam.RelinkProxySources(document);
                        }
                        targetComponent.Params.RepairProxyParams(document);
                        targetComponent.Params.RepairParamAssociations();
                    }

                    Utilities.UpdateWires(document);


                    // Either entry may be null if an object could not be found or created.
                    Utilities.ExpireScriptComponents(new List<IGH_DocumentObject>() { sourceComp, targetComp });
                    Utilities.UpdateSelectionStates(cached_states);
                }
                catch (Exception ex)
                {
                    // Any exception stops the remaining steps and is only written to the Rhino
                    // command line. Document events are still resubscribed after it.
                    Rhino.RhinoApp.WriteLine(ex.Message);
                }

                // resubscribe to the document events
                sender.ManageDocumentEventSubscription(true);
            });
        }


        /// <summary>
        /// Applies xml to an object without losing the wires that leave it. Components have the
        /// recipients of each output recorded by output id. Parameters have their own recipients
        /// recorded. Other objects are simply deserialized.
        /// </summary>
        public static void RelinkComponentWires(IGH_DocumentObject sourceComp, string xml, GH_Document document)
        {
            // get the source components from the new/old components (inputs)
            IGH_Component sourceComponent = sourceComp as IGH_Component;
            if (sourceComponent is not null)
            {
                // store all the wires of the component's outputs first
                List<WireHistory> paramGroups = new List<WireHistory>();
                // Snapshots the recipient list of every output before deserialization changes the
                // component.
                foreach (IGH_Param output in sourceComponent.Params.Output)
                {
                    paramGroups.Add(new WireHistory(output.InstanceGuid, output.Recipients.ToList()));
                }

                // Update the component to have the changes
                DeserializeComponent(sourceComp, xml);

                // parse through all the outputs again and apply the wires
                List<Guid> comp_ids = sourceComponent.Params.Output.Select(obj => obj.InstanceGuid).ToList();
                foreach (WireHistory item in paramGroups)
                {
                    // Recorded outputs whose id no longer exists are skipped, so their wires are
                    // not restored. For example, if outputs g1 and g2 had recipients but only g1
                    // remains, only g1's recipients are reconnected.
                    if (!comp_ids.Contains(item.paramGuid))
                        continue;

                    // get the component in the collection that has the current ID
                    IGH_Param source = sourceComponent.Params.Output.Where(obj => obj.InstanceGuid == item.paramGuid).FirstOrDefault();

                    // apply the source to all the recipients again to define the wire
                    foreach (IGH_Param recipient in item.paramObjects)
                    {
                        // Each recorded recipient is connected to the output that now carries that
                        // id.
                        recipient.AddSource(source);
                    }
                }

                // Update the proxies relationships of the parameters
                foreach (IGH_Param inputParam in sourceComponent.Params.Input)
                {
                    inputParam.RelinkProxySources(document);
                }
                sourceComponent.Params.RepairProxyParams(document);
                sourceComponent.Params.RepairParamAssociations();
            }
            else if (sourceComp is IGH_Param sourceParameter)
            {
                // store all the wires of the parameter's output first

                WireHistory paramGroup = new WireHistory(sourceParameter.InstanceGuid, sourceParameter.Recipients.ToList());

                // Update the component to have the changes
                DeserializeComponent(sourceComp, xml);

                // apply the source to all the recipients again to define the wire
                foreach (IGH_Param recipient in paramGroup.paramObjects)
                {
                    // The same parameter object is passed as the source again after its state is
                    // replaced.
                    recipient.AddSource(sourceParameter);
                }

                // Update the proxies relationships of the parameters
                sourceParameter.RelinkProxySources(document);
            }
            else
            {
                // Objects that are neither components nor parameters have no wires to keep, so
                // only their state is applied.
                DeserializeComponent(sourceComp, xml);
            }
        }
    }
}
