/*
 * Provides one shared host for every test. The static constructor starts the session server on a
 * free port, redirects console output into a buffer and loads the plug-in with Grasshopper open.
 * Tests reach the UI only through Ui, which runs calls on the UI thread and blocks for the result.
 * They wait on effects with WaitFor, or on printed text with WaitForLine and a mark taken from
 * Output. Peer is the second client: it joins a session id from Connect, sends serialized commands
 * and queues what it receives for Next and None.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using RemoSharpRhino.RemoCommand;
using RemoSharpRhino.UI;
using Rhino;
using WebSocketSharp;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RemoSharpRhino.Tests
{
    /// <summary>
    /// One Rhino stand-in per run, started by its own loading code with the built plug-in, with
    /// Grasshopper open, the session server stand-in on a free port and the command line captured.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// The only account the server is seeded with, and the one the login helpers type.
        /// </summary>
        public const string Email = "ada@example.com", Password = "s3cret";
        public static readonly RemoSharpRhinoPlugin Plugin;
        /// <summary>
        /// Static field initializers run before the static constructor body, so the port is known
        /// when the environment variable and server use it.
        /// </summary>
        public static readonly int Port = FreePort();
        public static Stubs.SessionServer Server;
        /// <summary>
        /// Built in a field initializer, so CommandLine captures the original Console.Out before
        /// the constructor replaces it with this writer. Writes are mirrored there instead of
        /// looping into themselves.
        /// </summary>
        private static readonly CommandLine Out = new CommandLine();

        static Host()
        {
            // A fresh configuration folder per run keeps anything stored under it from carrying
            // over between runs.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "remosharp-tests-" + Guid.NewGuid()));
            // Login requests are pointed at the local server through this variable, which is set
            // before the plug-in loads.
            Environment.SetEnvironmentVariable("SYNC_AUTH_URL", $"http://localhost:{Port}");
            Server = new Stubs.SessionServer(Port, new Dictionary<string, string> { [Email] = Password });
            Server.Start();
            // Everything written to the console from here on is also kept in Out.
            Console.SetOut(Out);
            // The built plug-in assembly is loaded by path, and the returned instance is the one
            // the tests use.
            Plugin = (RemoSharpRhinoPlugin)Rhino.Runtime.RhinoHost.Start(typeof(RemoSharpRhinoPlugin).Assembly.Location);
            // Opening Grasshopper provides the active canvas and the document editor whose toolbar
            // tests read.
            RhinoApp.RunScript("Grasshopper", false);
        }

        public static GH_Canvas Canvas => Instances.ActiveCanvas;
        /// <summary>
        /// The toolbar is reached by position, as the second child of the editor's first control; a
        /// different layout makes this cast fail.
        /// </summary>
        public static ToolStrip Toolbar => (ToolStrip)Instances.DocumentEditor.Controls[0].Controls[1];

        /// <summary>The canvas painted to a bitmap.</summary>
        public static Bitmap Paint() => Ui(() =>
        {
            // The bitmap matches the canvas control's size, so pixel coordinates line up with
            // control coordinates.
            var bmp = new Bitmap(Canvas.Width, Canvas.Height);
            Canvas.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
            return bmp;
        });
        public static string Output => Out.ToString();

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener stops at once so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static T Ui<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>();
            // Exceptions are caught on the UI thread and stored, so they surface on the calling
            // thread instead of in the message loop.
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            }));
            // A 30-second limit turns a stuck UI thread into a TimeoutException. Task.Result then
            // rethrows any stored exception wrapped in an AggregateException.
            if (!done.Task.Wait(30000)) throw new TimeoutException("The UI thread did not answer");
            return done.Task.Result;
        }

        /// <summary>
        /// Wraps the action as a function returning 0 so it gets the same marshalling and timeout.
        /// </summary>
        public static void Ui(Action action) => Ui(() => { action(); return 0; });

        /// <summary>Runs on the UI thread without waiting, e.g. a click that asks a question.</summary>
        public static void Later(Action action) => RhinoApp.InvokeOnUiThread(action);

        /// <summary>
        /// Polls every 20 ms until the condition holds, and throws a TimeoutException naming what
        /// was awaited once ms have passed. By default the condition runs on the UI thread; with
        /// onUi false it runs on the caller.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int ms = 8000, bool onUi = true)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            // The condition is checked before the deadline, so a condition that already holds
            // returns at once even with ms 0.
            while (!(onUi ? Ui(condition) : condition()))
            {
                if (DateTime.Now > until) throw new TimeoutException("Waited for: " + what);
                Thread.Sleep(20);
            }
        }

        /// <summary>Waits for a line on the command line written after the mark.</summary>
        public static void WaitForLine(int mark, string text, int ms = 8000) =>
            WaitFor(() => Output.IndexOf(text, mark, StringComparison.Ordinal) >= 0, text, ms, false);

        /// <summary>
        /// Blocks until a prompt containing "Answer (" is printed after mark, then types the answer
        /// followed by Enter.
        /// </summary>
        public static void Answer(int mark, string answer)
        {
            WaitForLine(mark, "Answer (");
            RhinoApp.SendKeystrokes(answer, true);
        }

        /// <summary>
        /// Reads an instance field by name, public or not. A name that does not exist leaves
        /// GetField returning null, and the GetValue call then fails.
        /// </summary>
        public static T Get<T>(object owner, string field) =>
            (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);

        /// <summary>A fresh document on the canvas and the plug-in's window opened by its command.</summary>
        public static RemoSharpWindow OpenWindow()
        {
            // Any earlier window is closed first, because the command refuses to open a second
            // one.
            Ui(() => Plugin.WindowDialogue?.Close());
            // A new document per test keeps earlier tests' objects off the canvas.
            Ui(() => Canvas.Document = new GH_Document());
            RhinoApp.RunScript("RemoSharp", false);
            // The command sets WindowDialogue, so this returns the window it just opened.
            return Plugin.WindowDialogue;
        }

        /// <summary>
        /// Controls are found through their field names on the window and driven on the UI thread.
        /// </summary>
        public static void Type(RemoSharpWindow w, string box, string text) => Ui(() => Get<Eto.Forms.TextControl>(w, box).Text = text);
        public static void Click(RemoSharpWindow w, string button) => Ui(() => Get<Eto.Forms.Button>(w, button).PerformClick());
        public static bool Enabled(RemoSharpWindow w, string control) => Ui(() => Get<Eto.Forms.Control>(w, control).Enabled);
        public static string Status(RemoSharpWindow w) => Ui(() => Get<Eto.Forms.Label>(w, "LoginStatusLabel").Text);

        /// <summary>
        /// Completion is detected by the status label changing from its text before the click, so a
        /// login that leaves the text unchanged times out.
        /// </summary>
        public static void Login(RemoSharpWindow w, string password = Password)
        {
            Type(w, "UsernameTextBox", Email);
            Type(w, "PasswordBox", password);
            string before = Status(w);
            Click(w, "LoginButton");
            WaitFor(() => Status(w) != before, "the login answer");
        }

        public static void ChooseServer(RemoSharpWindow w, string address)
        {
            // The custom entry is selected before the address is typed into its box.
            Ui(() => Get<Eto.Forms.ComboBox>(w, "ServerAddressComboBox").SelectedKey = "Custom Server");
            Type(w, "CustomServerAddressTextBox", address);
        }

        /// <summary>Logs in, connects to the stand-in server and waits for its handshake answer.</summary>
        public static string Connect(RemoSharpWindow w)
        {
            Login(w);
            ChooseServer(w, $"ws://localhost:{Port}");
            // The mark is taken before the click, so an older "Successfully connected" line cannot
            // match.
            int mark = Output.Length;
            Click(w, "ConnectButton");
            WaitForLine(mark, "Successfully connected");
            // The session id the server assigned is what a Peer joins.
            return Ui(() => w.messenger.session_id);
        }

        public static IGH_DocumentObject Add(IGH_DocumentObject obj, float x, float y, GH_Document doc = null)
        {
            // Attributes are created and laid out before the add, so pivot and bounds are already
            // set when the document receives the object; only AddObject runs on the UI thread.
            obj.CreateAttributes();
            obj.Attributes.Pivot = new PointF(x, y);
            obj.Attributes.ExpireLayout();
            // With no document given, the object goes onto the canvas document, which the window
            // watches.
            Ui(() => (doc ?? Canvas.Document).AddObject(obj, false, int.MaxValue));
            return obj;
        }

        /// <summary>Mouse and keys on the canvas, as a user drives it; points are canvas units.</summary>
        public static void Mouse(string kind, PointF canvasPoint, MouseButtons button = MouseButtons.Left, int clicks = 1) => Ui(() =>
        {
            var vp = Canvas.Viewport;
            // Canvas units map to control pixels by offsetting from the viewport midpoint, scaling
            // by zoom and centring. With zoom 2, midpoint X 400 and an 800-pixel-wide canvas, X
            // 450 lands at (450 − 400) × 2 + 400 = 500.
            var p = new Point((int)Math.Round((canvasPoint.X - vp.MidPoint.X) * vp.Zoom + Canvas.Width / 2f),
                              (int)Math.Round((canvasPoint.Y - vp.MidPoint.Y) * vp.Zoom + Canvas.Height / 2f));
            // The canvas's protected OnMouse handler for the given kind is invoked by reflection,
            // so no real pointer is needed.
            Invoke(Canvas, "OnMouse" + kind, new MouseEventArgs(button, clicks, p.X, p.Y, 0));
        });

        public static void Drag(PointF from, PointF to)
        {
            // Down, one Move straight to the end and Up there, with no intermediate positions.
            Mouse("Down", from);
            Mouse("Move", to);
            Mouse("Up", to);
        }

        /// <summary>
        /// The key goes through the canvas's protected OnKeyDown the same way.
        /// </summary>
        public static void Key(Keys keys) => Ui(() => Invoke(Canvas, "OnKeyDown", new KeyEventArgs(keys)));

        private static void Invoke(object target, string method, object args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new[] { args });

        private class CommandLine : TextWriter
        {
            /// <summary>
            /// Locked on every access because the test thread reads it while other threads may
            /// write.
            /// </summary>
            private readonly StringBuilder text = new StringBuilder();
            private readonly TextWriter console = Console.Out;
            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// Only Write(char) and WriteLine(string) are overridden. TextWriter's other write
            /// overloads end up in Write(char), so they are captured too.
            /// </summary>
            public override void Write(char value) { lock (text) text.Append(value); console.Write(value); }
            public override void WriteLine(string value) { lock (text) text.AppendLine(value); console.WriteLine(value); }
            public override string ToString() { lock (text) return text.ToString(); }
        }
    }

    /// <summary>The other side of a session: a second WebSocket client with its own document.</summary>
    public class Peer : IDisposable
    {
        /// <summary>
        /// The sender name on every command this peer sends.
        /// </summary>
        public const string Name = "bob@example.com";
        public readonly GH_Document Doc = new GH_Document();
        public readonly string Session;
        private readonly WebSocket socket;
        /// <summary>
        /// Filled from the socket's message handler and drained by Next on the test thread.
        /// </summary>
        private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

        public Peer(string session)
        {
            Session = session;
            socket = new WebSocket($"ws://localhost:{Host.Port}");
            // The handler is attached before Connect, so no early message is missed.
            socket.OnMessage += (s, e) => received.Add(JObject.Parse(e.Data));
            socket.Connect();
            // Joins the session with a handshake and blocks until a LifeCycle answer arrives, so
            // the peer is in the session before the constructor returns.
            Send(new RemoLifeCycle(Name, session, LifeCycle.handshake));
            Next(CommandType.LifeCycle);
        }

        public void Send(RemoCommand.RemoCommand command) => socket.Send(command.Serialize());

        /// <summary>The next received command of this type; others are passed over.</summary>
        public JObject Next(CommandType type, int ms = 8000)
        {
            // One deadline covers the whole search, not each message.
            var until = DateTime.Now.AddMilliseconds(ms);
            // Messages of other types are taken and dropped, so later calls cannot see them. The
            // remaining time is clamped at zero because TryTake treats −1 as waiting forever and
            // rejects other negative values.
            while (received.TryTake(out var message, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if ((int)message["command_type"] == (int)type) return message;
            throw new TimeoutException("No " + type + " received");
        }

        /// <summary>True when no command of this type arrives within the time.</summary>
        public bool None(CommandType type, int ms = 1500)
        {
            // Like Next, this consumes any message it sees while waiting, including a matching
            // one.
            try { Next(type, ms); return false; }
            catch (TimeoutException) { return true; }
        }

        public void Dispose() => socket.Close();
    }
}
