/*
 * Checks how the window handles commands that a second client sends through the session server.
 * Each test opens a fresh window and connects it (Join). It then builds objects in the peer's own
 * document with Put and sends commands made from them. Here looks up the same InstanceGuid in the
 * canvas document to see what arrived. Share usually comes first: it sends an object add and
 * blocks until every object exists locally, so later commands have something to act on. Checks run
 * through Ui because canvas objects live on the UI thread, and WaitFor polls because commands are
 * applied asynchronously.
 */
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using RemoSharpRhino.RemoCommand;
using RemoSharpRhino.UI;
using Xunit;
using static RemoSharpRhino.Tests.Host;

namespace RemoSharpRhino.Tests
{
    /// <summary>Commands a peer sends show in this window's document and canvas.</summary>
    public class AppliedCommandTests : IDisposable
    {
        /// <summary>
        /// Set by Join; the tests inspect this window's messenger, its OtherMice table and its
        /// ComponentInfo overlay.
        /// </summary>
        private RemoSharpWindow w;
        /// <summary>
        /// Set by Join and closed by Dispose. xUnit builds a new instance for each test and
        /// disposes it afterwards, so each test gets its own peer socket.
        /// </summary>
        private Peer peer;

        /// <summary>
        /// The window must open first. OpenWindow closes any earlier window and gives the canvas a
        /// fresh document, then Connect logs in and returns the session id the peer joins.
        /// </summary>
        private Peer Join() => peer = new Peer(Connect(w = OpenWindow()));
        /// <summary>
        /// Finds the local copy by the object's InstanceGuid. A missing object gives null, which
        /// stays null through the cast, so callers can wait on it.
        /// </summary>
        private static T Here<T>(T o) where T : IGH_DocumentObject => (T)Ui(() => Canvas.Document.FindObject(o.InstanceGuid, false));
        /// <summary>
        /// Objects go into the peer's document, not onto the canvas, so nothing reaches the window
        /// until the peer sends a command.
        /// </summary>
        private static T Put<T>(T o, float x, float y, Peer p) where T : IGH_DocumentObject => (T)Add(o, x, y, p.Doc);

        public void Dispose() => peer?.Dispose();

        [Fact]
        public void ObjectAddBuildsTheObjectsUnselectedAndSubscribedAndSkipsGuidsAlreadyHere()
        {
            Join();
            var c = Put(new Component_Addition(), 100, 100, peer);
            var p = Put(new Param_Point(), 20, 100, peer);
            var s = Put(new GH_Scribble(), 20, 200, peer);
            // The wire from p into the first input is made in the peer's document before sharing,
            // so the add must rebuild it between the local copies.
            Ui(() => c.Params.Input[0].AddSource(p));
            Share(c, p, s);
            Assert.Equal(new PointF(100, 100), Ui(() => Here(c).Attributes.Pivot));
            // Same rather than Equal: the source must be the local copy of p, found through its
            // guid, not the peer's instance.
            Assert.Same(Here(p), Ui(() => Here(c).Params.Input[0].Sources.Single()));
            Assert.DoesNotContain(Ui(() => Canvas.Document.Objects), o => o.Attributes.Selected);

            // Selecting s locally before sharing it again checks that an add for a guid already
            // present leaves that object alone.
            Ui(() => Here(s).Attributes.Selected = true);
            // Only the new point param is missing here. c and s are skipped, so the count goes
            // from three to four.
            Share(c, s, Put(new Param_Point(), 20, 300, peer));
            Assert.Equal(4, Ui(() => Canvas.Document.Objects.Count));
            Assert.True(Ui(() => Here(s).Attributes.Selected));
            // Changing the local scribble's text must give exactly one ObjectUpdate. Next takes
            // the first, and None checks that no second one follows within 500 ms, so the
            // re-shared s is not watched twice.
            Ui(() => Here(s).Text = "hi");
            Assert.Equal(s.InstanceGuid.ToString(), (string)peer.Next(CommandType.ObjectUpdate)["object_guids"][0]);
            Assert.True(peer.None(CommandType.ObjectUpdate, 500));
        }

        [Fact]
        public void ObjectDeleteRemovesTheObjects()
        {
            Join();
            var a = Put(new Param_Point(), 100, 100, peer);
            var b = Put(new Param_Point(), 100, 200, peer);
            Share(a, b);
            // Only a is listed, so b must survive the delete.
            peer.Send(new RemoDelete(Peer.Name, peer.Session, new[] { a }));
            WaitFor(() => Here(a) == null, "the deleted object gone");
            Assert.NotNull(Here(b));
        }

        [Fact]
        public void ObjectMoveAppliesPivotsAndFallsBackToTheBoundsCornerForAZeroPivot()
        {
            Join();
            var a = Put(new Param_Point(), 100, 100, peer);
            var b = Put(new Param_Point(), 100, 200, peer);
            Share(a, b);
            // The pivots change in the peer's copies after sharing. ExpireLayout makes their
            // bounds follow the new pivots before the move command is built from them.
            Ui(() => { a.Attributes.Pivot = new PointF(-300, 150); a.Attributes.ExpireLayout(); b.Attributes.Pivot = new PointF(300, 250); b.Attributes.ExpireLayout(); });
            var move = new RemoMove(Peer.Name, peer.Session, new IGH_DocumentObject[] { a, b });
            // A zero pivot for b makes the receiver use the corner of b's carried bounds instead,
            // here (300, 250) with size 50 by 20, which the checks on b expect.
            move.xy[1] = new float[] { 0, 0 };
            // A real canvas's bounds reach past the pivot, so the bounds corner is not the pivot.
            move.xywh[0] = new float[] { -310, 140, 70, 30 };
            peer.Send(move);
            // a keeps its carried pivot (-300, 150) even though its bounds corner says (-310,
            // 140), so a non-zero pivot wins.
            WaitFor(() => Here(a).Attributes.Pivot == new PointF(-300, 150), "the move");
            Assert.Equal(new RectangleF(300, 250, 50, 20), Ui(() => Here(b).Attributes.Bounds));
            Assert.Equal(new PointF(300, 250), Ui(() => Here(b).Attributes.Pivot));
        }

        [Fact]
        public void RecognizeAndMakeMultiBuildsEachObjectOnceAndSkipsTypesThatAreNoDocumentObjects()
        {
            // No window or peer is involved: the objects live in a detached source document, and
            // RecognizeAndMakeMulti is called directly on another fresh document.
            var source = new GH_Document();
            var objs = new[] { Add(new Component_Addition(), 100, 100, source), Add(new Param_Point(), 20, 100, source),
                               Add(new Param_Point(), 20, 200, source), Add(new Param_Point(), 20, 300, source) };
            var create = new RemoCreate(Peer.Name, "s", source, objs);
            // Entries 1 and 2 now name a type that is no document object and a type that cannot be
            // resolved. Only the first and fourth objects should be built, in their original order
            // and with their source guids.
            create.instanciation_types[1] = typeof(System.Text.StringBuilder).FullName;
            create.instanciation_types[2] = "NotLoadedPlugin.Component";
            var doc = new GH_Document();
            Ui(() => RemoCreate.RecognizeAndMakeMulti(create, doc));
            Assert.Equal(new[] { objs[0].InstanceGuid, objs[3].InstanceGuid }, doc.Objects.Select(o => o.InstanceGuid));
        }

        [Fact]
        public void WireIsMadeBuildingAMissingEndAndKeepsTheOutputWires()
        {
            Join();
            var c = Put(new Component_Addition(), 200, 100, peer);
            var q = Put(new Param_Point(), 400, 100, peer);
            // q is fed by c's output before sharing, so the local q already has that wire when the
            // wire command arrives.
            Ui(() => q.AddSource(c.Params.Output[0]));
            Share(c, q);
            // p exists only in the peer's document, so the wire command must build p locally
            // before connecting it.
            var p = Put(new Param_Point(), 50, 100, peer);
            Ui(() => c.Params.Input[0].AddSource(p));
            peer.Send(new RemoWire(Peer.Name, peer.Session, peer.Doc, p.InstanceGuid, c.InstanceGuid));
            WaitFor(() => Here(c).Params.Input[0].Sources.Count == 1, "the wire");
            Assert.Same(Here(p), Ui(() => Here(c).Params.Input[0].Sources[0]));
            // The output wire from c to q, built at share time, must survive applying the input
            // wire.
            Assert.Same(Ui(() => Here(c).Params.Output[0]), Ui(() => Here(q).Sources.Single()));
        }

        [Fact]
        public void ObjectUpdateAppliesStatesBuildsMissingObjectsAndKeepsSelection()
        {
            Join();
            var a = Put(new Param_Point(), 100, 100, peer);
            Share(a);
            // a is selected locally, and b does not exist here before the update. This checks that
            // an updated object keeps its selection and a newly built one stays unselected.
            Ui(() => Here(a).Attributes.Selected = true);
            var b = Put(new Param_Point(), 100, 200, peer);
            // The data goes only into the peer's copies, so local values can come only from the
            // update.
            Ui(() => { a.PersistentData.Add(new PointF(1, 2)); b.PersistentData.Add(new PointF(3, 4)); });
            peer.Send(new RemoUpdateObject(Peer.Name, peer.Session, peer.Doc, new[] { a, b }));
            WaitFor(() => Here(b) != null, "the missing object built");
            Assert.Equal(new[] { new PointF(1, 2) }, Ui(() => Here(a).PersistentData.ToArray()));
            Assert.Equal(new[] { new PointF(3, 4) }, Ui(() => Here(b).PersistentData.ToArray()));
            Assert.True(Ui(() => Here(a).Attributes.Selected));
            Assert.False(Ui(() => Here(b).Attributes.Selected));
        }

        [Fact]
        public void RemoParameterAppliesTheValueAndExpiresTheSolution()
        {
            Join();
            var p = Put(new Param_Point(), 100, 100, peer);
            Share(p);
            bool expired = false;
            // The handler is attached to the local copy before the command is sent, so applying
            // the value must also expire that object.
            Ui(() => Here(p).SolutionExpired += (s, e) => expired = true);
            Ui(() => p.PersistentData.Add(new PointF(5, 6)));
            peer.Send(new RemoParameter(Peer.Name, peer.Session, p));
            WaitFor(() => expired, "the solution expired");
            Assert.Equal(new[] { new PointF(5, 6) }, Ui(() => Here(p).PersistentData.ToArray()));
        }

        [Fact]
        public void RemoButtonSetsTheButtonAndExpiresIt()
        {
            Join();
            var b = Put(new GH_ButtonObject(), 100, 100, peer);
            Share(b);
            bool expired = false;
            Ui(() => Here(b).SolutionExpired += (s, e) => expired = true);
            // ButtonDown is set on the peer's button; the local button changes only when the
            // command lands.
            Ui(() => b.ButtonDown = true);
            peer.Send(new RemoParamButton(Peer.Name, peer.Session, b));
            WaitFor(() => expired, "the button expired");
            Assert.True(Ui(() => Here(b).ButtonDown));
        }

        [Fact]
        public void CanvasViewportMovesToTheFocusPointAndZoom()
        {
            Join();
            // Neither param is shared, so the view command needs only their positions. Halfway
            // between pivots (100, 100) and (300, 200) is the expected midpoint (200, 150).
            var objs = new List<IGH_DocumentObject> { Put(new Param_Point(), 100, 100, peer), Put(new Param_Point(), 300, 200, peer) };
            try
            {
                peer.Send(new RemoCanvasView(Peer.Name, peer.Session, objs, 2f));
                WaitFor(() => Canvas.Viewport.MidPoint == new PointF(200, 150) && Canvas.Viewport.Zoom == 2f, "the viewport");
            }
            finally
            {
                // The viewport goes back to midpoint (400, 300) and zoom 1 even on failure,
                // because later tests map canvas points to pixels through it.
                Ui(() => { Canvas.Viewport.MidPoint = new PointF(400, 300); Canvas.Viewport.Zoom = 1f; });
            }
        }

        [Fact]
        public void SelectSelectsExactlyTheListedObjectsThatExistHere()
        {
            Join();
            var a = Put(new Param_Point(), 100, 100, peer);
            var b = Put(new Param_Point(), 100, 200, peer);
            Share(a, b);
            // b starts selected, and the list holds a random guid plus a. The result must be a
            // alone: the unknown guid is passed over and the unlisted b is deselected.
            Ui(() => Here(b).Attributes.Selected = true);
            peer.Send(new RemoSelect(Peer.Name, peer.Session, new List<Guid> { Guid.NewGuid(), a.InstanceGuid }));
            WaitFor(() => Here(a).Attributes.Selected, "the selection");
            Assert.Equal(new[] { Here(a) }, Ui(() => Canvas.Document.SelectedObjects()));
        }

        [Fact]
        public void MouseDrawsThePeersCursorWithItsNameInItsColour()
        {
            Join();
            // Two positions are sent in red. Waiting until the stored cursor reaches x 300 ensures
            // both were handled before the canvas is painted.
            peer.Send(new RemoMouse(Peer.Name, peer.Session, 100, 100, 255, 0, 0, 255));
            peer.Send(new RemoMouse(Peer.Name, peer.Session, 300, 200, 255, 0, 0, 255));
            WaitFor(() => w.OtherMice.TryGetValue(Peer.Name, out var m) && m.x == 300, "the cursor");
            // A pixel counts as red when its red channel exceeds both green and blue by more than
            // 50.
            Func<Color, bool> red = c => c.R - c.G > 50 && c.R - c.B > 50;
            // The cursor is drawn near its point and the name just to its right. The strip further
            // right and the area around the first position must hold no red, so only the latest
            // position is drawn.
            Assert.True(Pixels(new Rectangle(290, 195, 30, 30), red) > 10, "the cursor");
            Assert.True(Pixels(new Rectangle(320, 200, 25, 30), red) > 10, "its name");
            Assert.Equal(0, Pixels(new Rectangle(350, 190, 100, 40), red));
            Assert.Equal(0, Pixels(new Rectangle(80, 80, 60, 60), red));
        }

        [Fact]
        public void InformationFromTheServerTakesBoundsFromHereAndDrawsTheOverlayForTenSeconds()
        {
            Join();
            var c = Put(new Component_Addition(), 100, 100, peer);
            Share(c);
            // The pivot is set to (150, 100) in the peer's copy and applied here through a move,
            // so the local bounds the overlay reads are known.
            Ui(() => { c.Attributes.Pivot = new PointF(150, 100); c.Attributes.ExpireLayout(); });
            peer.Send(new RemoMove(Peer.Name, peer.Session, new[] { c }));
            WaitFor(() => Here(c).Attributes.Pivot.X == 150, "the move");
            // The server answers Information to the asker only, so this window asks, as its ComponentInfo button does.
            Ui(() => w.messenger.SendMessage(new RemoInfo(Email, peer.Session).Serialize()));
            // The answer has arrived once one guid is listed. Its bounds, (150, 100, 90, 40), must
            // match the local copy.
            WaitFor(() => w.ComponentInfo.guids?.Count == 1, "the information");
            Assert.Equal(new[] { new RectangleF(150, 100, 90, 40) }, Ui(() => w.ComponentInfo.bounds.ToArray()));
            // Below the bounds: "Made by: bob 1 second ago", "updated by: no one", "moved by: bob 1 second ago", ...
            Func<Color, bool> slate = p => p.R < p.G - 5 && Math.Abs(p.G - p.B) < 3;
            var below = new Rectangle(150, 145, 200, 80);
            Assert.True(Pixels(below, slate) > 50);
            Assert.True(Pixels(new Rectangle(280, 183, 30, 12), slate) > 0, "the mover's time");
            // No slate appears left of x 140, so the overlay sits at the component and nowhere
            // else.
            Assert.Equal(0, Pixels(new Rectangle(0, 0, 140, 600), slate));
            // componentInfoDisplayStart is private, so reflection backdates it by ten seconds. The
            // next paint must then leave the area below the bounds empty.
            typeof(RemoSharpWindow).GetField("componentInfoDisplayStart", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w, DateTime.Now.AddSeconds(-10));
            Assert.Equal(0, Pixels(below, slate));
        }

        [Fact]
        public void LifeCycleFromTheServerLogsPingAndDisconnectClosesOwnEchoesAndNamelessChangeNothing()
        {
            Join();
            // Only lines written after this mark are searched, so output from earlier tests cannot
            // match.
            int mark = Output.Length;
            // Four pings go out, with the local user, null, an empty name and "server" as sender;
            // exactly one "Ping received." line may appear.
            peer.Send(new RemoLifeCycle(Email, peer.Session, LifeCycle.ping));
            peer.Send(new RemoLifeCycle(null, peer.Session, LifeCycle.ping));
            peer.Send(new RemoLifeCycle("", peer.Session, LifeCycle.ping));
            peer.Send(new RemoLifeCycle("server", peer.Session, LifeCycle.ping));
            // The mouse command goes out last on the same socket. Once its cursor shows in
            // OtherMice, the pings before it have been handled, so counting log lines is not
            // premature.
            peer.Send(new RemoMouse(Peer.Name, peer.Session, 1, 1, 0, 0, 0, 255));
            WaitFor(() => w.OtherMice.Count == 1, "the pings handled");
            Assert.Single(Regex.Matches(Output.Substring(mark), "Ping received."));
            // The server answers a disconnect to its sender only, so this window asks for one.
            var messenger = w.messenger;
            messenger.SendMessage(new RemoLifeCycle(Email, peer.Session, LifeCycle.disconnect).Serialize());
            WaitForLine(mark, "Successfully disconnected from the server.");
            WaitFor(() => !messenger.IsConnected, "the messenger closed");
            Assert.True(messenger.IntentionalClose);
        }

        /// <summary>The peer creates the objects here (job 1) and waits for them.</summary>
        private void Share(params IGH_DocumentObject[] objs)
        {
            // The add is built from the peer's document, so wires and positions made there travel
            // with it.
            peer.Send(new RemoCreate(Peer.Name, peer.Session, peer.Doc, objs));
            // Share returns only once each object appears locally; otherwise WaitFor throws after
            // its default 8 seconds.
            WaitFor(() => objs.All(o => Here(o) != null), "the shared objects");
        }

        /// <summary>Pixels of the painted canvas in the rectangle that pass the test.</summary>
        private static int Pixels(Rectangle r, Func<Color, bool> test)
        {
            // One bitmap per call, disposed at the end, so every GetPixel reads the same painted
            // frame. The rectangle must lie inside the canvas or GetPixel throws.
            using var b = Paint();
            int n = 0;
            // x runs from Left up to but not including Right, so a rectangle 30 wide checks 30
            // columns.
            for (int x = r.Left; x < r.Right; x++)
                for (int y = r.Top; y < r.Bottom; y++)
                    if (test(b.GetPixel(x, y))) n++;
            return n;
        }
    }
}
