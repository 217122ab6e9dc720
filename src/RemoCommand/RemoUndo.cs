/*
 * Undo command message that holds only the sender's user name and session id and is tagged with
 * CommandType.Undo. The parameterless constructor leaves every field unset.
 */
using Grasshopper.Kernel;
using RemoSharpRhino.UI;

namespace RemoSharpRhino.RemoCommand
{
    internal class RemoUndo : RemoCommand
    {
        public RemoUndo() { }
        public RemoUndo(string username, string session_id)
        {
            this.username = username;
            this.session_id = session_id;
            this.command_type = CommandType.Undo;
        }

        public void Execute(GH_Document document, RemoSharpWindow sender)
        {
        }
    }
}
