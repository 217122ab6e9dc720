// Stand-in for the Grasshopper kernel: documents, their objects and wires, events and undo
// records. Objects are drawn as boxes by the canvas; nothing is computed in a solution.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GH_IO.Serialization;
using Grasshopper.Kernel.Undo;

namespace Grasshopper
{
    public static class Instances
    {
        public static GUI.Canvas.GH_Canvas ActiveCanvas { get; internal set; }
        public static GUI.GH_DocumentEditor DocumentEditor { get; internal set; }
    }
}

namespace Grasshopper.Kernel
{
    public delegate void GH_SolutionExpiredEventHandler(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e);
    public delegate void GH_DisplayExpiredEventHandler(IGH_DocumentObject sender, GH_DisplayExpiredEventArgs e);
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_SolutionExpiredEventArgs : EventArgs { }
    public class GH_DisplayExpiredEventArgs : EventArgs { }
    public class GH_DocUndoEventArgs : EventArgs { }
    public class GH_SolutionEventArgs : EventArgs { }

    public class GH_DocObjectEventArgs : EventArgs
    {
        public GH_DocObjectEventArgs(IList<IGH_DocumentObject> objects) { Objects = objects; }
        public IList<IGH_DocumentObject> Objects { get; }
        public int ObjectCount => Objects.Count;
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        IGH_Attributes Parent { get; set; }
        IGH_DocumentObject DocObject { get; }
        void ExpireLayout();
    }

    /// <summary>The pivot is the top-left corner of the object's box.</summary>
    public class GH_Attributes : IGH_Attributes
    {
        private readonly GH_DocumentObject owner;
        public GH_Attributes(GH_DocumentObject owner) { this.owner = owner; }
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        public bool Selected { get; set; }
        public IGH_Attributes Parent { get; set; }
        public IGH_DocumentObject DocObject => owner;
        public void ExpireLayout() => owner.Layout();
    }

    public interface IGH_DocumentObject
    {
        Guid InstanceGuid { get; }
        string NickName { get; set; }
        IGH_Attributes Attributes { get; }
        void CreateAttributes();
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
        void ExpireSolution(bool recompute);
        GH_Document OnPingDocument();
        event GH_SolutionExpiredEventHandler SolutionExpired;
        event GH_DisplayExpiredEventHandler DisplayExpired;
    }

    public interface IGH_Param : IGH_DocumentObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        bool RelinkProxySources(GH_Document document);
    }

    public interface IGH_Component : IGH_DocumentObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        internal GH_Document document;

        protected GH_DocumentObject(string nickName) { NickName = nickName; }

        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public string NickName { get; set; }
        public IGH_Attributes Attributes { get; private set; }
        public event GH_SolutionExpiredEventHandler SolutionExpired;
        public event GH_DisplayExpiredEventHandler DisplayExpired;

        internal virtual SizeF Size => new SizeF(60, 20);

        public virtual void CreateAttributes()
        {
            Attributes = new GH_Attributes(this);
            Layout();
        }

        internal virtual void Layout() => Attributes.Bounds = new RectangleF(Attributes.Pivot, Size);

        public virtual GH_Document OnPingDocument() => document;

        /// <summary>
        /// Only this object's SolutionExpired is raised and recipients are left alone;
        /// Grasshopper's ExpireSolution also expires the objects downstream of it before any
        /// recomputation.
        /// </summary>
        public void ExpireSolution(bool recompute)
        {
            SolutionExpired?.Invoke(this, new GH_SolutionExpiredEventArgs());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        protected void OnDisplayExpired() => DisplayExpired?.Invoke(this, new GH_DisplayExpiredEventArgs());

        /// <summary>Guid, nickname, pivot, bounds, then the object's own state.</summary>
        public virtual bool Write(GH_IWriter writer)
        {
            var a = Attributes;
            writer.SetString("InstanceGuid", InstanceGuid.ToString());
            writer.SetString("NickName", NickName);
            writer.SetString("Pivot", Floats(a.Pivot.X, a.Pivot.Y));
            writer.SetString("Bounds", Floats(a.Bounds.X, a.Bounds.Y, a.Bounds.Width, a.Bounds.Height));
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (Attributes == null) CreateAttributes();
            InstanceGuid = new Guid(reader.GetString("InstanceGuid"));
            NickName = reader.GetString("NickName");
            var p = Floats(reader.GetString("Pivot"));
            var b = Floats(reader.GetString("Bounds"));
            Attributes.Pivot = new PointF(p[0], p[1]);
            Attributes.Bounds = new RectangleF(b[0], b[1], b[2], b[3]);
            return true;
        }

        internal static string Floats(params float[] values) => string.Join(";", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        internal static float[] Floats(string text) => string.IsNullOrEmpty(text)
            ? new float[0]
            : text.Split(';').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>Sources and recipients are kept both ways. Read keeps the source guids as proxies
    /// until RelinkProxySources finds them in a document.</summary>
    public abstract class GH_Param : GH_DocumentObject, IGH_Param
    {
        private readonly List<IGH_Param> sources = new List<IGH_Param>();
        private readonly List<IGH_Param> recipients = new List<IGH_Param>();
        private readonly List<Guid> proxySources = new List<Guid>();
        internal GH_Component owner;

        protected GH_Param(string nickName) : base(nickName) { }

        public IList<IGH_Param> Sources => sources.AsReadOnly();
        public IList<IGH_Param> Recipients => recipients.AsReadOnly();
        internal override SizeF Size => owner == null ? new SizeF(50, 20) : new SizeF(20, 20);

        public override GH_Document OnPingDocument() => owner != null ? owner.OnPingDocument() : document;

        public void AddSource(IGH_Param source)
        {
            if (source == null || sources.Contains(source)) return;
            sources.Add(source);
            ((GH_Param)source).recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (sources.Remove(source)) ((GH_Param)source).recipients.Remove(this);
        }

        public bool RelinkProxySources(GH_Document document)
        {
            foreach (var guid in proxySources.ToList())
            {
                if (document.FindObject(guid, false) is IGH_Param source)
                {
                    AddSource(source);
                    proxySources.Remove(guid);
                }
            }
            return proxySources.Count == 0;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Sources", string.Join(";", sources.Select(s => s.InstanceGuid)));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            foreach (var source in sources.ToList()) RemoveSource(source);
            proxySources.Clear();
            var text = reader.GetString("Sources");
            if (!string.IsNullOrEmpty(text)) proxySources.AddRange(text.Split(';').Select(g => new Guid(g)));
            return true;
        }
    }

    public class GH_ComponentParamServer
    {
        private readonly GH_Component owner;
        internal GH_ComponentParamServer(GH_Component owner) { this.owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        /// <summary>Each param's attributes get the component's as parent.</summary>
        public void RepairParamAssociations()
        {
            foreach (GH_Param param in Input.Concat(Output))
            {
                param.owner = owner;
                if (param.Attributes != null) param.Attributes.Parent = owner.Attributes;
            }
        }

        public void RepairProxyParams(GH_Document document)
        {
            foreach (var param in Input) param.RelinkProxySources(document);
        }
    }

    /// <summary>Inputs stack down the left edge, outputs down the right edge.</summary>
    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        protected GH_Component(string nickName) : base(nickName) { Params = new GH_ComponentParamServer(this); }

        public GH_ComponentParamServer Params { get; }
        internal override SizeF Size => new SizeF(90, 20 * Math.Max(Params.Input.Count, Params.Output.Count));

        public override void CreateAttributes()
        {
            foreach (var param in Params.Input.Concat(Params.Output)) param.CreateAttributes();
            base.CreateAttributes();
            Params.RepairParamAssociations();
        }

        internal override void Layout()
        {
            base.Layout();
            var b = Attributes.Bounds;
            for (int i = 0; i < Params.Input.Count; i++) Place(Params.Input[i], b.X, b.Y + 20 * i);
            for (int i = 0; i < Params.Output.Count; i++) Place(Params.Output[i], b.Right - 20, b.Y + 20 * i);
        }

        private static void Place(IGH_Param param, float x, float y)
        {
            if (param.Attributes == null) return;
            param.Attributes.Pivot = new PointF(x, y);
            param.Attributes.ExpireLayout();
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var input = writer.CreateChunk("Input");
            foreach (var param in Params.Input) param.Write(input.CreateChunk("Param"));
            var output = writer.CreateChunk("Output");
            foreach (var param in Params.Output) param.Write(output.CreateChunk("Param"));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ReadParams(reader.FindChunk("Input"), Params.Input);
            ReadParams(reader.FindChunk("Output"), Params.Output);
            return true;
        }

        private static void ReadParams(GH_IReader chunk, List<IGH_Param> parameters)
        {
            if (chunk == null) return;
            var chunks = chunk.Chunks;
            for (int i = 0; i < chunks.Count && i < parameters.Count; i++) parameters[i].Read(chunks[i]);
        }
    }

    public class GH_Document : IDisposable
    {
        private readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();

        public event EventHandler<GH_DocObjectEventArgs> ObjectsAdded;
        public event EventHandler<GH_DocObjectEventArgs> ObjectsDeleted;
        public event EventHandler<GH_DocUndoEventArgs> UndoStateChanged;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public GH_Document() { UndoServer = new GH_UndoServer(this); }

        public GH_UndoServer UndoServer { get; }

        public IList<IGH_DocumentObject> Objects { get { lock (objects) return objects.ToList(); } }

        public int SelectedCount => SelectedObjects().Count;

        public List<IGH_DocumentObject> SelectedObjects() => Objects.Where(o => o.Attributes.Selected).ToList();

        public void DeselectAll()
        {
            foreach (var obj in Objects) obj.Attributes.Selected = false;
        }

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj.Attributes == null) obj.CreateAttributes();
            lock (objects) objects.Insert(index < 0 || index > objects.Count ? objects.Count : index, obj);
            ((GH_DocumentObject)obj).document = this;
            ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(new List<IGH_DocumentObject> { obj }));
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update) => RemoveObjects(new[] { obj }, update);

        /// <summary>Drops the wires to and from the removed objects before they leave.</summary>
        public bool RemoveObjects(IEnumerable<IGH_DocumentObject> objs, bool update)
        {
            var removed = objs.Where(o => o != null && objects.Contains(o)).Distinct().ToList();
            foreach (var obj in removed)
            {
                foreach (var param in ParamsOf(obj))
                {
                    foreach (var source in param.Sources.ToList()) param.RemoveSource(source);
                    foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
                }
                lock (objects) objects.Remove(obj);
                ((GH_DocumentObject)obj).document = null;
            }
            if (removed.Count == 0) return false;
            ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(removed));
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>With topLevelOnly false a component's own params are found too.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            var all = topLevelOnly ? Objects : Objects.SelectMany(o => new[] { o }.Concat(ParamsOf(o).Where(p => p != o)));
            return all.FirstOrDefault(o => o.InstanceGuid == id);
        }

        /// <summary>Moves the other document's objects in, guids kept, and relinks every wire
        /// still waiting for its source.</summary>
        public void MergeDocument(GH_Document other, bool avoidCollisions, bool keepSelection)
        {
            // In this stub avoidCollisions and keepSelection are ignored, so incoming guids are
            // kept even when they clash with guids already here; Grasshopper's MergeDocument gives
            // clashing objects new guids when avoidCollisions is true.
            var moved = other.Objects;
            lock (other.objects) other.objects.Clear();
            lock (objects) objects.AddRange(moved);
            foreach (GH_DocumentObject obj in moved) obj.document = this;
            if (moved.Count > 0) ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(moved));
            RelinkProxies();
        }

        /// <summary>Runs the callback after the delay, on the UI thread where the editor runs,
        /// then a solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            Task.Delay(Math.Max(1, delay)).ContinueWith(_ =>
            {
                Action solve = () =>
                {
                    callback?.Invoke(this);
                    NewSolution(false);
                };
                var editor = Instances.DocumentEditor;
                if (editor != null && editor.IsHandleCreated && editor.InvokeRequired) editor.BeginInvoke(solve);
                else solve();
            });
        }

        /// <summary>Nothing is computed; the solution only ends.</summary>
        public void NewSolution(bool expireAllObjects) => SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());

        public void Write(GH_IWriter writer, IEnumerable<IGH_DocumentObject> objs)
        {
            foreach (var obj in objs)
            {
                var chunk = writer.CreateChunk("Object");
                chunk.SetString("TypeName", obj.GetType().FullName);
                obj.Write(chunk.CreateChunk("Container"));
            }
        }

        public bool Read(GH_IReader reader)
        {
            foreach (var chunk in reader.Chunks.Where(c => c.Name == "Object"))
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(chunk.GetString("TypeName"))).First(t => t != null);
                var obj = (IGH_DocumentObject)Activator.CreateInstance(type);
                obj.CreateAttributes();
                obj.Read(chunk.FindChunk("Container"));
                AddObject(obj, false, int.MaxValue);
            }
            RelinkProxies();
            return true;
        }

        /// <summary>The nearest wire within the radius, each wire a straight line between the
        /// pivots of its two params.</summary>
        public bool FindWireAt(PointF pt, float radius, ref IGH_Param source, ref IGH_Param target)
        {
            float best = radius;
            bool found = false;
            foreach (var param in Objects.SelectMany(ParamsOf))
            {
                foreach (var s in param.Sources)
                {
                    float d = Distance(pt, s.Attributes.Pivot, param.Attributes.Pivot);
                    if (d > best) continue;
                    best = d;
                    source = s;
                    target = param;
                    found = true;
                }
            }
            return found;
        }

        public void Dispose()
        {
            lock (objects) objects.Clear();
        }

        internal void OnUndoStateChanged() => UndoStateChanged?.Invoke(this, new GH_DocUndoEventArgs());

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj) => obj is IGH_Component c
            ? c.Params.Input.Concat(c.Params.Output)
            : obj is IGH_Param p ? new[] { p } : new IGH_Param[0];

        private void RelinkProxies()
        {
            foreach (var param in Objects.SelectMany(ParamsOf)) param.RelinkProxySources(this);
        }

        private static float Distance(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float t = dx == 0 && dy == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy)));
            float x = a.X + t * dx - p.X, y = a.Y + t * dy - p.Y;
            return (float)Math.Sqrt(x * x + y * y);
        }
    }
}

namespace Grasshopper.Kernel.Undo
{
    /// <summary>Keeps the names of the canvas's recorded actions, newest first.</summary>
    public class GH_UndoServer
    {
        private readonly GH_Document document;
        private readonly List<string> records = new List<string>();

        internal GH_UndoServer(GH_Document document) { this.document = document; }

        public string FirstUndoName => records.FirstOrDefault();

        public void Clear() => records.Clear();

        /// <summary>
        /// Only the name is kept, with no undo action, so nothing pushed here can be undone;
        /// Grasshopper's undo records carry the actions that revert the change.
        /// </summary>
        public void PushUndoRecord(string name)
        {
            records.Insert(0, name);
            document.OnUndoStateChanged();
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_GenericObject : GH_Param
    {
        public Param_GenericObject() : base("Data") { }
        public Param_GenericObject(string nickName) : base(nickName) { }
    }

    /// <summary>Its persistent points are its state.</summary>
    public class Param_Point : GH_Param
    {
        public Param_Point() : base("Pt") { }

        /// <summary>
        /// Here the persistent data is a flat list of 2D PointF values; in Grasshopper it is a data
        /// tree of 3D points.
        /// </summary>
        public List<PointF> PersistentData { get; } = new List<PointF>();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Points", Floats(PersistentData.SelectMany(p => new[] { p.X, p.Y }).ToArray()));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var values = Floats(reader.GetString("Points"));
            PersistentData.Clear();
            for (int i = 0; i + 1 < values.Length; i += 2) PersistentData.Add(new PointF(values[i], values[i + 1]));
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>The simplest component there is: two inputs, one output.</summary>
    public class Component_Addition : GH_Component
    {
        public Component_Addition() : base("A+B")
        {
            Params.Input.Add(new Parameters.Param_GenericObject("A"));
            Params.Input.Add(new Parameters.Param_GenericObject("B"));
            Params.Output.Add(new Parameters.Param_GenericObject("R"));
            Params.RepairParamAssociations();
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_Relay : GH_Param
    {
        public GH_Relay() : base("") { }
        internal override SizeF Size => new SizeF(20, 20);
    }

    public class GH_ButtonObject : GH_Param
    {
        public GH_ButtonObject() : base("Button") { }

        public bool ButtonDown { get; set; }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("ButtonDown", ButtonDown.ToString());
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            ButtonDown = bool.Parse(reader.GetString("ButtonDown"));
            return true;
        }
    }

    /// <summary>Changing its text expires its display.</summary>
    public class GH_Scribble : GH_DocumentObject
    {
        private string text = "Scribble";

        public GH_Scribble() : base("Scribble") { }

        public string Text
        {
            get => text;
            set
            {
                if (text == value) return;
                text = value;
                OnDisplayExpired();
            }
        }

        internal override SizeF Size => new SizeF(8 * Math.Max(1, text.Length), 20);

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Text", text);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            text = reader.GetString("Text");
            return true;
        }
    }

    public class GH_Markup : GH_DocumentObject
    {
        public GH_Markup() : base("Markup") { }
    }
}
