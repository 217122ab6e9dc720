using Rhino;
using RemoSharpRhino;

namespace RemoSharpRhino
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    ///</summary>
    public class RemoSharpRhinoPlugin : Rhino.PlugIns.PlugIn
    {
        
        /// <summary>
        /// Read by the command to decide between opening a new window and focusing the existing
        /// one.
        /// </summary>
        public bool WindowOpen { get; internal set; }

        public RemoSharpRhinoPlugin()
        {
            Instance = this;
        }

        ///<summary>Gets the only instance of the RemoSharpRhinoPlugin plug-in.</summary>
        public static RemoSharpRhinoPlugin Instance { get; private set; }
        public UI.RemoSharpWindow WindowDialogue { get; internal set; }
    }
}
