/*
 * Drives the canvas as a user would and checks what a connected Peer receives. Each test opens a
 * fresh window and connects before editing, so every change happens while connected. Objects are
 * added, clicked, dragged and keyed through the Host helpers. The peer reads the command of the
 * expected type with Next, skipping others, and the helpers at the top pull guid, string and
 * number arrays out of its JSON. Hits depend on positions in canvas units: a point param at pivot
 * (100, 100) spans x 100 to 150 and y 100 to 120.
 */
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using RemoSharpRhino.RemoCommand;
using Xunit;
using static RemoSharpRhino.Tests.Host;

namespace RemoSharpRhino.Tests
{
    /// <summary>Edits made on this canvas while connected reach a peer in the session.</summary>
    public class LocalEditTests
    {
        /// <summary>
        /// These read fields of the received JSON: object_guids as guids, a named string array, or
        /// the i-th entry of a nested float array such as xy or xywh.
        /// </summary>
        private static Guid[] Guids(JObject m) => m["object_guids"].ToObject<Guid[]>();
        private static string[] Strs(JObject m, string field) => m[field].ToObject<string[]>();
        private static float[] At(JObject m, string field, int i) => m[field][i].ToObject<float[]>();
        /// <summary>
        /// Only the first input and output are used; the cast fails for anything that is not a
        /// component.
        /// </summary>
        private static IGH_Param In(IGH_DocumentObject c) => ((IGH_Component)c).Params.Input[0];
        private static IGH_Param Out(IGH_DocumentObject c) => ((IGH_Component)c).Params.Output[0];
        /// <summary>
        /// AddSource on the receiving param makes the wire, so the order is from, then to.
        /// </summary>
        private static void Link(IGH_Param from, IGH_Param to) => Ui(() => to.AddSource(from));

        /// <summary>C1's output feeds C2's input A and a free point param.</summary>
        private static (IGH_DocumentObject c1, IGH_DocumentObject c2, IGH_DocumentObject p) Fan()
        {
            // These go straight onto the canvas document while connected, so the peer also gets
            // their adds and wires, which later Next calls pass over.
            var c1 = Add(new Component_Addition(), 100, 100);
            var c2 = Add(new Component_Addition(), 300, 100);
            var p = Add(new Param_Point(), 300, 200);
            Link(Out(c1), In(c2));
            Link(Out(c1), (IGH_Param)p);
            return (c1, c2, p);
        }

        /// <summary>
        /// A press and release at one point, which selects the object under it.
        /// </summary>
        private static void Tap(PointF p)
        {
            Mouse("Down", p);
            Mouse("Up", p);
        }

        [Fact]
        public void AddedObjectsAreSentWithTheirXmlsAndAreWatched()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var pt = new Param_Point();
            // Data is set before the add, so the first message must already carry it.
            pt.PersistentData.Add(new PointF(3, 4));
            Add(pt, 100, 100);
            var scribble = (GH_Scribble)Add(new GH_Scribble(), 100, 200);

            // The first ObjectAdd must name pt alone, because each added object is sent in its own
            // message.
            var m = peer.Next(CommandType.ObjectAdd);
            Assert.Equal(new[] { pt.InstanceGuid }, Guids(m));
            Assert.Equal(new[] { typeof(Param_Point).FullName }, Strs(m, "instanciation_types"));
            // sync_xml carries the guid and the stored point as 3;4, and build_xml carries the
            // type name and the same data.
            Assert.Contains(pt.InstanceGuid.ToString(), Strs(m, "sync_xml")[0]);
            Assert.Contains(">3;4<", Strs(m, "sync_xml")[0]);
            Assert.Contains(typeof(Param_Point).FullName, Strs(m, "build_xml")[0]);
            Assert.Contains(">3;4<", Strs(m, "build_xml")[0]);
            Assert.Equal(new[] { scribble.InstanceGuid }, Guids(peer.Next(CommandType.ObjectAdd)));

            // A change after the add produces an ObjectUpdate, so the new scribble is watched.
            Ui(() => scribble.Text = "watched");
            Assert.Equal(new[] { scribble.InstanceGuid }, Guids(peer.Next(CommandType.ObjectUpdate)));
        }

        [Fact]
        public void DeleteSendsTheGuidsAndTheRecipientsRecordedAtTheLastClick()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var (c1, c2, p) = Fan();

            // (145, 110) falls inside c1, whose bounds start at (100, 100), so the tap selects it
            // before Delete removes it.
            Tap(new PointF(145, 110));
            Key(Keys.Delete);

            var m = peer.Next(CommandType.ObjectDelete);
            Assert.Equal(new[] { c1.InstanceGuid }, Guids(m));
            // c1's wires are gone once it is deleted, yet c2 and p are still named as recipients,
            // taken from the click before the key.
            Assert.Equal(new[] { c2.InstanceGuid, p.InstanceGuid }, m["affected_recipient_guids"].ToObject<Guid[]>());
        }

        [Fact]
        public void DragOverThreeUnitsSendsTheNewBoundsAndAShorterOneNothing()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var p = Add(new Param_Point(), 100, 100);

            // A two-unit drag sends nothing, though it still moves the param locally to (102,
            // 102).
            Drag(new PointF(125, 110), new PointF(127, 112));
            Assert.True(peer.None(CommandType.ObjectMove));

            Drag(new PointF(130, 115), new PointF(140, 135));
            var m = peer.Next(CommandType.ObjectMove);
            Assert.Equal(new[] { p.InstanceGuid }, Guids(m));
            // From (102, 102), a drag of (10, 20) ends at (112, 122). The bounds keep their 50 by
            // 20 size, and their corner equals the pivot.
            Assert.Equal(new[] { 112f, 122f, 50f, 20f }, At(m, "xywh", 0));
            Assert.Equal(new[] { 112f, 122f }, At(m, "xy", 0));
        }

        [Fact]
        public void DraggingAWireSendsBothEndsStates()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var pt = new Param_Point();
            pt.PersistentData.Add(new PointF(3, 4));
            Add(pt, 100, 100);
            var c = Add(new Component_Addition(), 300, 100);

            // Starts at (146, 110), just inside the param's right edge at x 150, and ends on the
            // component at (310, 110).
            Drag(new PointF(146, 110), new PointF(310, 110));

            var m = peer.Next(CommandType.WireAddOrRemove);
            Assert.Equal(new[] { pt.InstanceGuid, c.InstanceGuid }, Guids(m));
            Assert.Equal(new[] { typeof(Param_Point).FullName, typeof(Component_Addition).FullName }, Strs(m, "instanciation_types"));
            Assert.Contains(">3;4<", Strs(m, "sync_xml")[0]);
            // The component's state holds pt's guid as its input source, so the new wire travels
            // with it.
            Assert.Contains(">" + pt.InstanceGuid + "<", Strs(m, "sync_xml")[1]);
            Assert.Contains(">3;4<", Strs(m, "build_xml")[0]);
            Assert.Contains(">" + pt.InstanceGuid + "<", Strs(m, "build_xml")[1]);
        }

        [Fact]
        public void SplitSendsTheMoveOfEveryObject()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var left = Add(new Param_Point(), 100, 100);
            var right = Add(new Param_Point(), 300, 100);

            // A split at x 200 is set as the active interaction directly; dragging 40 units pushes
            // what lies right of the line.
            Ui(() => Canvas.ActiveInteraction = new GH_SplitInteraction(Canvas, 200));
            Drag(new PointF(200, 300), new PointF(240, 300));

            var m = peer.Next(CommandType.ObjectMove);
            Assert.Equal(new[] { left.InstanceGuid, right.InstanceGuid }, Guids(m));
            Assert.Equal(new[] { 100f, 100f }, At(m, "xy", 0));
            // right goes from 300 to 340 and left stays at 100, and both are sent in one move
            // message.
            Assert.Equal(new[] { 340f, 100f }, At(m, "xy", 1));
            Assert.Equal(new[] { 340f, 100f, 50f, 20f }, At(m, "xywh", 1));
        }

        [Fact]
        public void ARelayInsertedOnAWireSendsTheRelayAndItsRecipient()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var (c1, c2, p) = Fan();

            // Each double-click point is paired with the recipient whose wire from c1 it lands on.
            foreach (var (at, recipient) in new[] { (new PointF(235, 100), c2), (new PointF(235, 150), p) })
            {
                Mouse("DoubleClick", at, MouseButtons.Left, 2);
                // The newest relay is the one just inserted.
                var relay = Ui(() => Canvas.Document.Objects.OfType<GH_Relay>().Last());
                var m = peer.Next(CommandType.ObjectUpdate);
                Assert.Equal(new[] { relay.InstanceGuid, recipient.InstanceGuid }, Guids(m));
                // The relay takes c1's output as its source, and the recipient now takes the
                // relay; both are sent in one update.
                Assert.Contains(">" + Out(c1).InstanceGuid + "<", Strs(m, "sync_xml")[0]);
                Assert.Contains(">" + relay.InstanceGuid + "<", Strs(m, "sync_xml")[1]);
            }
        }

        [Fact]
        public void DeletingARelayResendsItsRecipientsOnceTheSolutionEnds()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var c1 = Add(new Component_Addition(), 100, 100);
            var relay = (GH_Relay)Add(new GH_Relay(), 200, 100);
            var c2 = Add(new Component_Addition(), 300, 100);
            Link(Out(c1), relay);
            Link(relay, In(c2));

            // (210, 110) is inside the relay placed at (200, 100), so the tap selects it.
            Tap(new PointF(210, 110));
            Key(Keys.Delete);

            // The delete names only the relay. The update that follows resends c2 with state that
            // no longer mentions the relay.
            Assert.Equal(new[] { relay.InstanceGuid }, Guids(peer.Next(CommandType.ObjectDelete)));
            var m = peer.Next(CommandType.ObjectUpdate);
            Assert.Equal(new[] { c2.InstanceGuid }, Guids(m));
            Assert.DoesNotContain(relay.InstanceGuid.ToString(), Strs(m, "sync_xml")[0]);
        }

        [Fact]
        public void EditingAScribbleFromThePeerSendsItsNewText()
        {
            var w = OpenWindow();
            string sid = Connect(w);
            using var peer = new Peer(sid);
            // The scribble is made in the peer's document and sent, so the local copy arrives from
            // the peer, not from a local add.
            var theirs = Add(new GH_Scribble(), 100, 100, peer.Doc);
            peer.Send(new RemoCreate(Peer.Name, sid, peer.Doc, new[] { theirs }));
            WaitFor(() => Canvas.Document.FindObject(theirs.InstanceGuid, false) != null, "the peer's scribble");

            // Editing that copy must send an update just as for an object added here.
            Ui(() => ((GH_Scribble)Canvas.Document.FindObject(theirs.InstanceGuid, false)).Text = "Edited here");

            var m = peer.Next(CommandType.ObjectUpdate);
            Assert.Equal(new[] { theirs.InstanceGuid }, Guids(m));
            Assert.Equal(new[] { typeof(GH_Scribble).FullName }, Strs(m, "instanciation_types"));
            Assert.Contains(">Edited here<", Strs(m, "sync_xml")[0]);
            Assert.Contains(">Edited here<", Strs(m, "build_xml")[0]);
        }

        [Fact]
        public void CtrlZClearsTheLocalUndoRecordsAndSendsUndo()
        {
            var w = OpenWindow();
            string sid = Connect(w);
            using var peer = new Peer(sid);
            Add(new Param_Point(), 100, 100);
            // A 20-unit drag leaves a "Move" undo record locally.
            Drag(new PointF(125, 110), new PointF(145, 130));
            Assert.Equal("Move", Ui(() => Canvas.Document.UndoServer.FirstUndoName));

            Key(Keys.Control | Keys.Z);

            // After Ctrl+Z no undo record is left at all, and the Undo message carries the local
            // user and the session.
            Assert.Null(Ui(() => Canvas.Document.UndoServer.FirstUndoName));
            var m = peer.Next(CommandType.Undo);
            Assert.Equal(Email, (string)m["username"]);
            Assert.Equal(sid, (string)m["session_id"]);
        }

        [Fact]
        public void MovingTheMouseSendsTheCursorWithThisWindowsColour()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));

            // Moving the midpoint off (400, 300) makes canvas and pixel coordinates differ, so
            // receiving x 250 and y 150 shows canvas units are sent. The finally block restores
            // the midpoint.
            Ui(() => Canvas.Viewport.MidPoint = new PointF(500, 400));
            try { Mouse("Move", new PointF(250, 150), MouseButtons.None); }
            finally { Ui(() => Canvas.Viewport.MidPoint = new PointF(400, 300)); }

            var m = peer.Next(CommandType.Mouse);
            var me = Ui(() => w.MouseLocation);
            // The colour comes from the window's MouseLocation, and alpha is 200.
            Assert.Equal(new[] { 250, 150, me.r, me.g, me.b, 200 },
                new[] { "x", "y", "r", "g", "b", "a" }.Select(f => (int)m[f]));
            Assert.Equal(Email, (string)m["username"]);
        }

        [Fact]
        public void AnotherDocumentOnTheCanvasDisconnectsTheWindow()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            // Six toolbar items exist while connected.
            Assert.Equal(6, Ui(() => Toolbar.Items.Count));

            // Giving the canvas another document disconnects the window: the messenger becomes
            // null, the toolbar empties and a later add no longer reaches the peer.
            Ui(() => Canvas.Document = new GH_Document());

            Assert.Null(Ui(() => w.messenger));
            Assert.Equal(0, Ui(() => Toolbar.Items.Count));
            Add(new Param_Point(), 100, 100);
            Assert.True(peer.None(CommandType.ObjectAdd));
        }
    }
}
