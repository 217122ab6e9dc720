using Grasshopper.Kernel;
using RemoSharpRhino.UI;

namespace RemoSharpRhino.RemoCommand
{
    /// <summary>
    /// Carries the state of a shared parameter, so the receiver can apply it to its own copy and
    /// let the value flow on.
    /// </summary>
    public class RemoParameter : RemoCommand
    {
        public Guid objectGuid;
        public string sync_xml;

        public RemoParameter() { }
        public RemoParameter(string username, string session_id, IGH_DocumentObject parameter)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.RemoParameter;

            this.objectGuid = parameter.InstanceGuid;
            this.sync_xml = SerializeComponent(parameter);
        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
            document.ScheduleSolution(1, doc =>
            {
                IGH_DocumentObject parameter = doc.FindObject(this.objectGuid, false);
                // A parameter that is not in this document is skipped.
                if (parameter is null) return;
                sender.ManageDocumentEventSubscription(false);
                DeserializeComponent(parameter, this.sync_xml);
                parameter.ExpireSolution(true);
                sender.ManageDocumentEventSubscription(true);
            });
        }
    }
}
