/*
 * Copies a remote button's pressed state onto the local button with the same GUID and recomputes
 * it in a scheduled solution.
 */
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;

namespace RemoSharpRhino.RemoCommand
{
    public class RemoParamButton : RemoCommand
    {
        public bool buttonValue;
        public Guid objectGuid;
        public RemoParamButton() { }
        public RemoParamButton(string username, string session_id, GH_ButtonObject button)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.RemoButton;

            this.objectGuid = button.InstanceGuid;
            this.buttonValue = button.ButtonDown;
        }
        public void Execute(GH_Document document)
        {
            // Looked up before scheduling; when no object has this GUID nothing is scheduled.
            GH_ButtonObject buttonComp = (GH_ButtonObject)document.FindObject(this.objectGuid, false);
            if (buttonComp is null) return;
            document.ScheduleSolution(1, doc =>
            {
                buttonComp.ButtonDown = this.buttonValue;
                // Passing true requests a new solution, so downstream components receive the new
                // button value.
                buttonComp.ExpireSolution(true);
            });
        }
    }

}
