/*
 * Captures a set of changed Grasshopper objects as parallel arrays: ids, serialized state, archive
 * XML and type names. When executed on another document, it applies each one. Objects missing from
 * the target are first built from their archive XML; then each object's state is restored with its
 * output wires kept. Document events are switched off for the whole scheduled update and switched
 * back on at the end. Selection states are cached so objects created here end up unselected.
 */
using Grasshopper.Kernel;
using RemoSharpRhino.UI;

namespace RemoSharpRhino.RemoCommand
{
    internal class RemoUpdateObject : RemoCommand
    {
        /// <summary>
        /// The four arrays are parallel: entry i of each describes the same object, so they must
        /// keep the same length and order.
        /// </summary>
        public Guid[] object_guids;
        public String[] sync_xml;
        public String[] build_xml;
        public String[] instanciation_types;

        public RemoUpdateObject() { }

        public RemoUpdateObject(
            string username,
            string session_id,
            GH_Document document,
            IEnumerable<IGH_DocumentObject> updated_objs
        )
        {
            this.username = username;
            this.session_id = session_id;
            command_type = CommandType.ObjectUpdate;
            // Each array is built by its own pass over updated_objs, so the order of the objects
            // defines the index pairing.
            object_guids = updated_objs.Select(o => o.InstanceGuid).ToArray();
            sync_xml = updated_objs.Select(o => SerializeComponent(o)).ToArray();
            build_xml = updated_objs.Select(o => ArchiveComponent(document, o)).ToArray();
            instanciation_types = updated_objs.Select(o => o.GetType().FullName).ToArray();
        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
            // The work runs inside a scheduled solution, not immediately. Document events are
            // unsubscribed first so the edits below are made with them switched off.
            document.ScheduleSolution(1, doc =>
            {
                sender.ManageDocumentEventSubscription(false);

                Dictionary<IGH_DocumentObject, bool> cached_states = new Dictionary<IGH_DocumentObject, bool>();

                for (int i = 0; i < object_guids.Length; i++)
                {
                    // check if the updated object exist already or needs to be extracted
                    IGH_DocumentObject newComp = document.FindObject(object_guids[i], false);
                    string xmlData = sync_xml[i];

                    // set selection state from `true` to `false`
                    // cache the original state to set it back later
                    // We do this at the end, since we are having some proxy updates
                    try
                    {
                        // add the update element to the document first
                        if (newComp is null)
                        {
                            // A missing object is created from its archive XML under its original
                            // id, so the lookup below can find it.
                            RemoCommand.ExtractArchiveObjectsToDocument(document, sender, new[] { build_xml[i] }, new[] { object_guids[i] });

                            newComp = document.FindObject(object_guids[i], false);

                            // Newly created objects are recorded as unselected, whatever state
                            // they arrived with.
                            if (!cached_states.ContainsKey(newComp))
                                cached_states.Add(newComp, false);
                        }

                        if (newComp != null)
                        {
                            // Objects that already existed keep their current selection state. An
                            // entry added just above is not overwritten.
                            if (!cached_states.ContainsKey(newComp))
                                cached_states.Add(newComp, newComp.Attributes.Selected);

                            // Applies the sync XML to the object while restoring the wires from
                            // its outputs.
                            RemoWire.RelinkComponentWires(newComp, xmlData, document);
                        }

                        var newComponent = newComp as IGH_Component;
                        if (newComponent is not null)
                        {
                            foreach (IGH_Param inputParam in newComponent.Params.Input)
                            {
                                inputParam.RelinkProxySources(document);
                            }
                            newComponent.Params.RepairProxyParams(document);
                            newComponent.Params.RepairParamAssociations();
                        }
                        // A failure on one object is caught and written to the Rhino command line,
                        // and the loop goes on with the next index.
                        Utilities.UpdateWires(document);
                    }
                    catch (Exception ex)
                    {
                        Rhino.RhinoApp.WriteLine(ex.Message);
                    }
                }

                // Looks every id up again after all updates, so objects created in the loop are
                // included.
                var newCompArray = object_guids.Select(o => document.FindObject(o, false));
                Utilities.ExpireScriptComponents(newCompArray);
                Utilities.UpdateSelectionStates(cached_states);

                // Each touched object has its object-event subscription removed and then added, so
                // objects created above are subscribed as well.
                foreach (var cached in cached_states.Keys)
                {
                    sender.ManageObjectEventSubscription(false, cached);
                    sender.ManageObjectEventSubscription(true, cached);
                }

                sender.ManageDocumentEventSubscription(true);
            });
        }
    }
}
