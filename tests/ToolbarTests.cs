/*
 * Exercises each toolbar button a connected window adds, with a Peer in the same session receiving
 * what it sends. Objects are placed at fixed canvas positions, Select sets the selection and Btn
 * clicks a named toolbar item. Buttons that prompt are clicked through Later and answered with
 * Reply, which reads the offered choices from Output after a saved mark. Results are checked
 * through the commands the peer gets, rendered pixels, or window state such as SubscribedObjects
 * and ComponentInfo.
 */
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json.Linq;
using RemoSharpRhino.RemoCommand;
using Rhino;
using Xunit;
using static RemoSharpRhino.Tests.Host;

namespace RemoSharpRhino.Tests
{
    public class ToolbarTests
    {
        static Action Btn(string name) => () => Toolbar.Items[name].PerformClick();

        static void Select(params IGH_DocumentObject[] objs) => Ui(() =>
        {
            // Deselecting first makes the selection exactly the given objects; with none given it
            // clears the selection.
            Canvas.Document.DeselectAll();
            foreach (var o in objs) o.Attributes.Selected = true;
        });

        /// <summary>Answers the dialog asked after the mark; one with other choices is dismissed, failing the test.</summary>
        static void Reply(int mark, string choices, string answer)
        {
            WaitForLine(mark, "Answer (");
            // The text between "Answer (" and the next ")" is the list of choices, such as Yes/No;
            // 8 is the length of "Answer (".
            var asked = Output.Substring(Output.IndexOf("Answer (", mark, StringComparison.Ordinal) + 8).Split(')')[0];
            // The keystroke is sent before the assertion, so a prompt with unexpected choices is
            // still answered with its first one before the test fails.
            RhinoApp.SendKeystrokes(asked == choices ? answer : asked.Split('/')[0], true);
            Assert.Equal(choices, asked);
        }

        static Guid[] Guids(JToken list) => list.ToObject<Guid[]>();

        [Fact]
        public void RemoParamSharesTheSelectionFramesItAndSendsChanges()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var p = (Param_Point)Add(new Param_Point(), 100, 100);
            var b = (GH_ButtonObject)Add(new GH_ButtonObject(), 300, 100);
            Select(p, b);
            Ui(Btn("RemoParam"));
            var bmp = Paint();
            // Pixels 3 px left of each object's placed position are AliceBlue, showing that both
            // subscribed objects got a frame.
            Assert.Equal(Color.AliceBlue.ToArgb(), bmp.GetPixel(97, 110).ToArgb());
            Assert.Equal(Color.AliceBlue.ToArgb(), bmp.GetPixel(297, 110).ToArgb());

            Ui(() => { p.PersistentData.Add(new PointF(5, 7)); p.ExpireSolution(true); });
            Ui(() =>
            {
                // Pressing and releasing the button gives two RemoButton messages, true then
                // false, after the parameter's change.
                b.ButtonDown = true; b.ExpireSolution(true);
                b.ButtonDown = false; b.ExpireSolution(true);
            });
            var param = peer.Next(CommandType.RemoParameter);
            Assert.Equal(p.InstanceGuid, (Guid)param["objectGuid"]);
            var copy = new Param_Point();
            RemoCommand.RemoCommand.DeserializeComponent(copy, (string)param["sync_xml"]);
            Assert.Equal(new[] { new PointF(5, 7) }, copy.PersistentData);
            Assert.True((bool)peer.Next(CommandType.RemoButton)["buttonValue"]);
            Assert.False((bool)peer.Next(CommandType.RemoButton)["buttonValue"]);

            // After p is removed from the document, a repaint drops it from SubscribedObjects,
            // leaving only b.
            Ui(() => Canvas.Document.RemoveObject(p, false));
            Paint();
            Assert.Equal(new IGH_DocumentObject[] { b }, w.canvasButtonsManager.SubscribedObjects);
            // Clicking RemoParam again with b still selected unsubscribes it, so its later expiry
            // sends nothing.
            Ui(Btn("RemoParam"));
            Assert.Empty(w.canvasButtonsManager.SubscribedObjects);
            Ui(() => b.ExpireSolution(true));
            Assert.True(peer.None(CommandType.RemoButton, 800));
        }

        [Fact]
        public void SyncComponentsAsksOverTenAndSendsTheSelection()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            // Eleven objects, 70 px apart, pass the limit of ten, so the first click asks Yes/No
            // and No sends nothing.
            var objs = Enumerable.Range(0, 11).Select(i => Add(new Param_Point(), 10 + 70 * i, 100)).ToArray();
            Select(objs);
            int mark = Output.Length;
            Later(Btn("SyncComponents"));
            Reply(mark, "Yes/No", "No");

            // With ten selected there is only an OK notice, then one ObjectUpdate listing exactly
            // those ten.
            Select(objs.Skip(1).ToArray());
            mark = Output.Length;
            Later(Btn("SyncComponents"));
            Reply(mark, "OK", "OK");
            var update = peer.Next(CommandType.ObjectUpdate);
            Assert.Equal(objs.Skip(1).Select(o => o.InstanceGuid), Guids(update["object_guids"]));
        }

        [Fact]
        public void SyncAnnotationsSendsTheSelectedOnesOrAllAfterYes()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var s1 = Add(new GH_Scribble(), 100, 100);
            var s2 = Add(new GH_Scribble(), 100, 200);
            var m = Add(new GH_Markup(), 300, 100);
            var p = Add(new Param_Point(), 300, 200);
            // With nothing selected the button asks whether to send all annotations, and No sends
            // nothing.
            int mark = Output.Length;
            Later(Btn("SyncAnnotations"));
            Reply(mark, "Yes/No", "No");

            // From a selection of scribble, markup and point, only the scribble and markup are
            // sent, and the selection is cleared afterwards.
            Select(s1, m, p);
            Ui(Btn("SyncAnnotations"));
            Assert.Equal(new[] { s1.InstanceGuid, m.InstanceGuid }, Guids(peer.Next(CommandType.ObjectUpdate)["object_guids"]));
            Assert.Equal(0, Ui(() => Canvas.Document.SelectedCount));

            mark = Output.Length;
            Later(Btn("SyncAnnotations"));
            // Yes sends every annotation, both scribbles and the markup, but no parameter.
            Reply(mark, "Yes/No", "Yes");
            Assert.Equal(new[] { s1.InstanceGuid, s2.InstanceGuid, m.InstanceGuid }, Guids(peer.Next(CommandType.ObjectUpdate)["object_guids"]));
        }

        [Fact]
        public void LookSendsTheSelectionAndTheZoom()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var a = Add(new Param_Point(), 100, 100);
            var b = Add(new Param_Point(), 300, 200);
            Add(new Param_Point(), 500, 300);
            Select(a, b);
            // The zoom is reset before the message is read, so the sent level is the one at the
            // click.
            Ui(() => Canvas.Viewport.Zoom = 1.5f);
            Ui(Btn("Look"));
            Ui(() => Canvas.Viewport.Zoom = 1f);
            var view = peer.Next(CommandType.CanvasViewport).ToObject<RemoCanvasView>();
            Assert.Equal(new[] { a.InstanceGuid, b.InstanceGuid }, view.selectedObjs);
            // The focus is the middle of the two selected positions: (100,100) and (300,200) give
            // (200,150); the third object does not count.
            Assert.Equal(new PointF(200, 150), view.focusPoint);
            Assert.Equal(1.5f, view.zoomLevel);
        }

        [Fact]
        public void SelectSendsTheSelectedGuidsOrAnEmptyList()
        {
            var w = OpenWindow();
            using var peer = new Peer(Connect(w));
            var a = Add(new Param_Point(), 100, 100);
            var b = Add(new Param_Point(), 300, 100);
            Add(new Param_Point(), 500, 100);
            Select(a, b);
            Ui(Btn("Select"));
            Assert.Equal(new[] { a.InstanceGuid, b.InstanceGuid }, Guids(peer.Next(CommandType.Select)["selectionGuids"]));
            // Select() clears the selection, and the command still goes out, carrying an empty
            // list.
            Select();
            Ui(Btn("Select"));
            Assert.Empty(Guids(peer.Next(CommandType.Select)["selectionGuids"]));
        }

        [Fact]
        public void ComponentInfoAsksTheServerAndDrawsItsAnswer()
        {
            var w = OpenWindow();
            Connect(w);
            var p = Add(new Param_Point(), 100, 100);
            // Dragging from inside the object 100 px to the right moves it, so its bounds start at
            // x 200 instead of 100 and the login email appears among the movers.
            Drag(new PointF(125, 110), new PointF(225, 110));
            Ui(Btn("ComponentInfo"));
            WaitFor(() => w.ComponentInfo.guids?.Count == 1, "the server's answer");
            var info = w.ComponentInfo;
            Assert.Equal(p.InstanceGuid, info.guids[0]);
            Assert.Equal(new[] { Email }, info.creators);
            Assert.Equal(new[] { Email }, info.movers);
            // Nobody changed the object's data, so the modifiers hold a single null.
            Assert.Equal(new string[] { null }, info.modifiers);
            Assert.Equal(new RectangleF(200, 100, 50, 20), info.bounds[0]);

            var bmp = Paint();
            // Some pixel in the area around the moved object must have red below green and green
            // equal to blue, showing that the answer is drawn.
            Assert.Contains(Enumerable.Range(130, 50).SelectMany(y => Enumerable.Range(200, 100).Select(x => bmp.GetPixel(x, y))),
                c => c.R < c.G && c.G == c.B);
        }
    }
}
