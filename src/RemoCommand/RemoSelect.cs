/*
 * Carries a list of object ids from a user's session. When executed, it makes the active
 * Grasshopper canvas select just those objects that it can find, then repaints the canvas and the
 * Rhino views.
 */
using Grasshopper;
using Grasshopper.Kernel;

namespace RemoSharpRhino.RemoCommand
{
    public class RemoSelect : RemoCommand
    {
        public List<Guid> selectionGuids;

        public RemoSelect(string username, string session_id, List<Guid> objectGuids)
        {
            this.username = username;
            this.session_id = session_id;
            command_type = CommandType.Select;
            selectionGuids = objectGuids;
        }

        // Required for Newtonsoft Converter
        public RemoSelect() { }

        public void Execute()
        {
            GH_Document doc = Instances.ActiveCanvas.Document;
            // Clearing first makes the incoming list replace the current selection rather than add
            // to it.
            doc.DeselectAll();
            foreach (Guid id in selectionGuids)
            {
                IGH_DocumentObject o = doc.FindObject(id, false);
                // if the object is not found in the document, continue to the next one
                if (o is null)
                    continue;
                o.Attributes.Selected = true;
            }

            // Repainting is needed so the new selection shows on the canvas and in the Rhino
            // views.
            Instances.ActiveCanvas.Invalidate();
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
        }
    }
}
