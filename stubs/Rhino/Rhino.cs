// Stand-in for Rhino (RhinoCommon, Rhino.UI) and the Rhino program: it loads the plug-in, runs
// the Windows Forms loop the plug-in's windows live on, and reads typed lines as its command
// line. It draws no viewports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Rhino
{
    /// <summary>
    /// Runs a Windows Forms message loop on a background STA thread, loads by reflection the
    /// plug-in assembly's first concrete PlugIn type and every concrete Command type, then feeds
    /// each non-empty console line to SendKeystrokes. A line answers a waiting ShowMessage prompt
    /// if there is one, and otherwise runs as a command on the UI thread, with Grasshopper and Exit
    /// checked before the plug-in's own command names.
    /// </summary>
    public static class RhinoApp
    {
        internal static System.Windows.Forms.Control UiControl;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Queued on the UI thread; run at once where there is none or when already on it.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (UiControl == null || !UiControl.InvokeRequired) method.DynamicInvoke(args);
            else UiControl.BeginInvoke(method, args);
        }

        /// <summary>Runs a command by its English name on the UI thread and waits for it.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine("Command: " + script);
            if (UiControl != null && UiControl.InvokeRequired)
                return (bool)UiControl.Invoke(new Func<bool>(() => Runtime.RhinoHost.RunCommand(script.Trim())));
            return Runtime.RhinoHost.RunCommand(script.Trim());
        }

        /// <summary>Types a line at the command line: a pending dialog takes it as its answer,
        /// otherwise it runs as a command.</summary>
        public static void SendKeystrokes(string chars, bool appendReturn)
        {
            if (!UI.Dialogs.TakeAnswer(chars)) RunScript(chars, true);
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; internal set; }
        public Display.ViewTable Views { get; } = new Display.ViewTable();
    }
}

namespace Rhino.Display
{
    public class ViewTable
    {
        /// <summary>There are no viewports to draw.</summary>
        public void Redraw() { }
    }
}

namespace Rhino.PlugIns
{
    public abstract class PlugIn { }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand }
    public enum RunMode { Interactive, Scripted }
    public enum Style { None, ScriptRunner }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { Styles = styles; }
        public Style Styles { get; }
    }

    public abstract class Command
    {
        public PlugIns.PlugIn PlugIn { get; internal set; }
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>
        /// Commands always get RunMode.Interactive here, whereas Rhino passes Scripted for commands
        /// run in script mode.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.UI
{
    public enum ShowMessageButton { OK, OKCancel, YesNo, YesNoCancel }
    public enum ShowMessageIcon { None, Information, Warning, Error, Question }
    public enum ShowMessageResult { None, OK, Cancel, Yes, No }

    public static class Dialogs
    {
        private static readonly object gate = new object();
        private static TaskCompletionSource<string> pending;

        /// <summary>Asks on the command line and returns the answer typed there.</summary>
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            var choices = buttons == ShowMessageButton.OK ? new[] { ShowMessageResult.OK }
                : buttons == ShowMessageButton.OKCancel ? new[] { ShowMessageResult.OK, ShowMessageResult.Cancel }
                : buttons == ShowMessageButton.YesNo ? new[] { ShowMessageResult.Yes, ShowMessageResult.No }
                : new[] { ShowMessageResult.Yes, ShowMessageResult.No, ShowMessageResult.Cancel };
            lock (typeof(Dialogs))
            {
                RhinoApp.WriteLine($"{title}: {message}");
                while (true)
                {
                    var answered = new TaskCompletionSource<string>();
                    lock (gate) pending = answered;
                    RhinoApp.WriteLine($"Answer ({string.Join("/", choices)}):");
                    string line = answered.Task.Result?.Trim() ?? "";
                    var choice = choices.FirstOrDefault(c => line.Length > 0 && c.ToString().StartsWith(line, StringComparison.OrdinalIgnoreCase));
                    if (choice != ShowMessageResult.None) return choice;
                }
            }
        }

        internal static bool TakeAnswer(string line)
        {
            lock (gate)
            {
                if (pending == null) return false;
                pending.SetResult(line);
                pending = null;
                return true;
            }
        }
    }
}

namespace Rhino.Runtime
{
    /// <summary>The Rhino program: Main(pluginPath) starts it and reads typed lines.</summary>
    public static class RhinoHost
    {
        private static PlugIns.PlugIn plugIn;
        private static readonly Dictionary<string, Commands.Command> commands = new Dictionary<string, Commands.Command>(StringComparer.OrdinalIgnoreCase);

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Rhino.exe <plug-in assembly>");
                return;
            }
            Start(args[0]);
            RhinoApp.WriteLine("Commands: Grasshopper, " + string.Join(", ", commands.Keys) + ", Exit");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0) RhinoApp.SendKeystrokes(line, true);
            }
            Environment.Exit(0);
        }

        /// <summary>Makes the Eto platform, the active document and the UI thread, and loads the
        /// plug-in: its PlugIn subclass, then each Command subclass with PlugIn set.</summary>
        public static PlugIns.PlugIn Start(string pluginPath)
        {
            if (plugIn != null) return plugIn;
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                var control = new System.Windows.Forms.Control();
                control.CreateControl();
                RhinoApp.UiControl = control;
                new Eto.Forms.Application(new EtoPlatform());
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true, Name = "Rhino UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();

            RhinoDoc.ActiveDoc = new RhinoDoc();
            var assembly = Assembly.LoadFrom(Path.GetFullPath(pluginPath));
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            plugIn = (PlugIns.PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIns.PlugIn).IsAssignableFrom(t)));
            foreach (var type in types.Where(t => typeof(Commands.Command).IsAssignableFrom(t)))
            {
                var command = (Commands.Command)Activator.CreateInstance(type);
                command.PlugIn = plugIn;
                commands[command.EnglishName] = command;
            }
            return plugIn;
        }

        internal static bool RunCommand(string name)
        {
            if (name.Equals("Grasshopper", StringComparison.OrdinalIgnoreCase))
            {
                if (Grasshopper.Instances.DocumentEditor == null) new Grasshopper.GUI.GH_DocumentEditor().Show();
                Grasshopper.Instances.DocumentEditor.BringToFront();
                return true;
            }
            if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase)) Environment.Exit(0);
            if (!commands.TryGetValue(name, out var command))
            {
                RhinoApp.WriteLine($"Unknown command: {name}");
                return false;
            }
            return command.Run(RhinoDoc.ActiveDoc) == Commands.Result.Success;
        }
    }
}
