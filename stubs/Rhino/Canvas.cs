// Stand-in for Grasshopper's editor and canvas: a Windows Forms control that draws each object as
// its box and nickname and each wire as a line, and that a user drives with mouse and keyboard.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Grasshopper.GUI
{
    /// <summary>Controls[0] holds the toolbar as its second child; the canvas shows a new document.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(800, 640);
            var top = new Panel { Location = new Point(0, 0), Size = new Size(800, 40) };
            top.Controls.Add(new Label { Text = "Grasshopper", Location = new Point(4, 12), AutoSize = true });
            top.Controls.Add(new ToolStrip { Dock = DockStyle.None, Location = new Point(100, 6), AutoSize = true });
            Controls.Add(top);
            var canvas = new GH_Canvas { Location = new Point(0, 40), Document = new GH_Document() };
            Controls.Add(canvas);
            Instances.DocumentEditor = this;
            Instances.ActiveCanvas = canvas;
        }

        /// <summary>Closing only hides the editor, as Grasshopper does.</summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }

    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(GH_Viewport viewport, MouseEventArgs e)
        {
            ControlLocation = e.Location;
            Button = e.Button;
            CanvasLocation = viewport.ToCanvas(e.Location);
        }

        public Point ControlLocation { get; }
        public PointF CanvasLocation { get; }
        public MouseButtons Button { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public interface IGH_MouseInteraction
    {
        GH_Canvas Canvas { get; }
    }

    /// <summary>MidPoint is the canvas point at the control's centre.</summary>
    public class GH_Viewport
    {
        private readonly Control owner;
        internal GH_Viewport(Control owner) { this.owner = owner; }

        public PointF MidPoint { get; set; }
        public float Zoom { get; set; } = 1f;

        internal PointF ToCanvas(Point p) => new PointF(
            MidPoint.X + (p.X - owner.Width / 2f) / Zoom,
            MidPoint.Y + (p.Y - owner.Height / 2f) / Zoom);
    }

    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        public GH_CanvasDocumentChangedEventArgs(GH_Document oldDocument, GH_Document newDocument)
        {
            OldDocument = oldDocument;
            NewDocument = newDocument;
        }

        public GH_Document OldDocument { get; }
        public GH_Document NewDocument { get; }
    }

    public class GH_Canvas : Control
    {
        public delegate void CanvasPrePaintObjectsEventHandler(GH_Canvas sender);
        public delegate void DocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);

        private GH_Document document;
        private PointF last;
        private bool dragging, moved;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            Size = new Size(800, 600);
            Viewport = new GH_Viewport(this) { MidPoint = new PointF(400, 300) };
        }

        public event CanvasPrePaintObjectsEventHandler CanvasPrePaintObjects;
        public event DocumentChangedEventHandler DocumentChanged;

        public GH_Viewport Viewport { get; }
        public IGH_MouseInteraction ActiveInteraction { get; set; }

        /// <summary>The graphics of the paint in progress, in canvas units.</summary>
        public Graphics Graphics { get; private set; }

        public GH_Document Document
        {
            get => document;
            set
            {
                var old = document;
                document = value;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(old, value));
                Invalidate();
            }
        }

        /// <summary>An output param starts a wire; Ctrl on a wired input picks its wire up again;
        /// an object is selected and dragged; Alt on empty canvas splits it there.</summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            last = new GH_CanvasMouseEvent(Viewport, e).CanvasLocation;
            if (document != null && e.Button == MouseButtons.Left && ActiveInteraction == null)
            {
                var output = GripAt(last, true);
                var input = GripAt(last, false);
                var obj = document.Objects.LastOrDefault(o => o.Attributes.Bounds.Contains(last));
                if (output != null)
                    ActiveInteraction = new GH_WireInteraction(this, output);
                else if (input != null && input.Sources.Count > 0 && ModifierKeys.HasFlag(Keys.Control))
                    ActiveInteraction = new GH_RewireInteraction(this, input);
                else if (obj != null)
                {
                    if (!obj.Attributes.Selected && !ModifierKeys.HasFlag(Keys.Shift)) document.DeselectAll();
                    obj.Attributes.Selected = true;
                    dragging = true;
                }
                else if (ModifierKeys.HasFlag(Keys.Alt))
                    ActiveInteraction = new GH_SplitInteraction(this, last.X);
                else
                    document.DeselectAll();
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var pt = new GH_CanvasMouseEvent(Viewport, e).CanvasLocation;
            if (document != null && e.Button == MouseButtons.Left)
            {
                IEnumerable<IGH_DocumentObject> moving = new IGH_DocumentObject[0];
                if (ActiveInteraction is GH_SplitInteraction split)
                    moving = document.Objects.Where(o => o.Attributes.Pivot.X >= split.X);
                else if (dragging)
                    moving = document.SelectedObjects();
                foreach (var obj in moving)
                {
                    obj.Attributes.Pivot = new PointF(obj.Attributes.Pivot.X + pt.X - last.X, obj.Attributes.Pivot.Y + pt.Y - last.Y);
                    obj.Attributes.ExpireLayout();
                    moved = true;
                }
                if (ActiveInteraction is GH_SplitInteraction s) s.X += pt.X - last.X;
                Invalidate();
            }
            last = pt;
            base.OnMouseMove(e);
        }

        /// <summary>The wire is made before the MouseUp handlers run; the interaction is cleared
        /// after them.</summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            var pt = new GH_CanvasMouseEvent(Viewport, e).CanvasLocation;
            if (ActiveInteraction is GH_WireInteraction || ActiveInteraction is GH_RewireInteraction)
            {
                var target = GripAt(pt, false);
                var source = ActiveInteraction is GH_WireInteraction w ? w.Source : ((GH_RewireInteraction)ActiveInteraction).Source;
                if (target != null && target != source)
                {
                    if (ActiveInteraction is GH_WireInteraction wire) wire.Target = target;
                    else ((GH_RewireInteraction)ActiveInteraction).Target = target;
                    target.AddSource(source);
                    document.UndoServer.PushUndoRecord("New Wire");
                }
            }
            else if (moved)
                document?.UndoServer.PushUndoRecord("Move");
            dragging = moved = false;
            base.OnMouseUp(e);
            ActiveInteraction = null;
            Invalidate();
        }

        /// <summary>Double-clicking a wire inserts a relay on it.</summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            var pt = new GH_CanvasMouseEvent(Viewport, e).CanvasLocation;
            IGH_Param source = null, target = null;
            if (document != null && document.FindWireAt(pt, 5, ref source, ref target))
            {
                var relay = new GH_Relay();
                relay.CreateAttributes();
                relay.Attributes.Pivot = new PointF(pt.X - 10, pt.Y - 10);
                relay.Attributes.ExpireLayout();
                document.AddObject(relay, false, int.MaxValue);
                relay.AddSource(source);
                target.RemoveSource(source);
                target.AddSource(relay);
                document.UndoServer.PushUndoRecord("Insert Relay");
                Invalidate();
            }
            base.OnMouseDoubleClick(e);
        }

        /// <summary>Delete removes the selected objects.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Delete && document != null && document.SelectedCount > 0)
            {
                document.RemoveObjects(document.SelectedObjects(), true);
                document.UndoServer.PushUndoRecord("Delete");
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TranslateTransform(Width / 2f, Height / 2f);
            g.ScaleTransform(Viewport.Zoom, Viewport.Zoom);
            g.TranslateTransform(-Viewport.MidPoint.X, -Viewport.MidPoint.Y);
            Graphics = g;
            try
            {
                CanvasPrePaintObjects?.Invoke(this);
                if (document == null) return;
                using (var font = new Font(FontFamily.GenericSansSerif, 8f))
                {
                    foreach (var obj in document.Objects)
                    {
                        foreach (var param in GH_Document.ParamsOf(obj))
                            foreach (var source in param.Sources)
                                g.DrawLine(Pens.Black, source.Attributes.Pivot, param.Attributes.Pivot);
                        foreach (var part in new[] { obj }.Concat(GH_Document.ParamsOf(obj).Where(p => p != obj)))
                        {
                            var b = part.Attributes.Bounds;
                            g.FillRectangle(obj.Attributes.Selected ? Brushes.LightGreen : Brushes.Gainsboro, b);
                            g.DrawRectangle(Pens.DimGray, b.X, b.Y, b.Width, b.Height);
                            g.DrawString(obj is GH_Scribble s && part == obj ? s.Text : part.NickName, font, Brushes.Black, b.Location);
                        }
                    }
                }
            }
            finally
            {
                Graphics = null;
            }
        }

        /// <summary>A component's param is all grip; a free param has its input grip on the left
        /// edge and its output grip on the right edge.</summary>
        private IGH_Param GripAt(PointF pt, bool output)
        {
            foreach (var param in document.Objects.SelectMany(GH_Document.ParamsOf))
            {
                var b = param.Attributes.Bounds;
                var owner = param.Attributes.Parent?.DocObject as IGH_Component;
                if (owner != null && owner.Params.Output.Contains(param) == output && b.Contains(pt)) return param;
                if (owner == null && new RectangleF(output ? b.Right - 8 : b.X, b.Y, 8, b.Height).Contains(pt)) return param;
            }
            return null;
        }
    }
}

namespace Grasshopper.GUI.Canvas.Interaction
{
    public class GH_WireInteraction : IGH_MouseInteraction
    {
        private IGH_Param m_source;
        private IGH_Param m_target;

        public GH_WireInteraction(GH_Canvas canvas, IGH_Param source)
        {
            Canvas = canvas;
            m_source = source;
        }

        public GH_Canvas Canvas { get; }
        internal IGH_Param Source => m_source;
        internal IGH_Param Target { set => m_target = value; }
    }

    /// <summary>Picks up the first wire into an input and drops it on another input.</summary>
    public class GH_RewireInteraction : IGH_MouseInteraction
    {
        private IGH_Param m_source;
        private IGH_Param m_target;

        public GH_RewireInteraction(GH_Canvas canvas, IGH_Param input)
        {
            Canvas = canvas;
            m_source = input.Sources[0];
            input.RemoveSource(m_source);
        }

        public GH_Canvas Canvas { get; }
        internal IGH_Param Source => m_source;
        internal IGH_Param Target { set => m_target = value; }
    }

    /// <summary>Everything right of X moves with the drag.</summary>
    public class GH_SplitInteraction : IGH_MouseInteraction
    {
        public GH_SplitInteraction(GH_Canvas canvas, float x)
        {
            Canvas = canvas;
            X = x;
        }

        public GH_Canvas Canvas { get; }
        public float X { get; internal set; }
    }
}
