/*
 * Defines the RemoSharp Rhino command. It opens a new RemoSharp window, or brings the existing one
 * forward when the plugin reports that the window is open, and returns Success either way.
 */
using Rhino;
using Rhino.Commands;

namespace RemoSharpRhino
{
    /// <summary>
    /// RemoSharp command
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class RemoSharpRhinoCommand : Command
    {
        public RemoSharpRhinoCommand()
        {
            Instance = this;
        }

        public static RemoSharpRhinoCommand Instance { get; private set; }

        public override string EnglishName => "RemoSharp";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var plugin = PlugIn as RemoSharpRhinoPlugin;
            // The plugin's WindowOpen and WindowDialogue decide the branch; this command only
            // reads them.
            if (!plugin.WindowOpen) 
            {
                var window = new UI.RemoSharpWindow(plugin);
                window.Show();
                window.BringToFront();
            }
            else
            {
                RhinoApp.WriteLine("RemoSharp is already open.");
                plugin.WindowDialogue.BringToFront();

            }
            return Result.Success;
        }
    }
}
