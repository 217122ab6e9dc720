// Stand-in for the Eto platform that Rhino brings: one DispatchProxy handler for every Eto handler
// interface; it keeps property values and draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Rhino.Runtime
{
    /// <summary>
    /// An Eto platform whose handlers are all <see cref="EtoHandler"/> proxies. The host calls
    /// <c>new Eto.Forms.Application(new EtoPlatform())</c> once before any window is made.
    /// </summary>
    public class EtoPlatform : Eto.Platform
    {
        public override string ID => "RhinoStandIn";
        public override bool IsDesktop => true;

        public EtoPlatform()
        {
            var add = typeof(Eto.Platform).GetMethods()
                .Single(m => m.Name == "Add" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
            var make = typeof(EtoPlatform).GetMethod(nameof(MakeHandler), BindingFlags.NonPublic | BindingFlags.Static);
            // Every nested handler interface of Eto.dll: those of widgets, and the few (MessageBox's,
            // Keyboard's, ...) that Eto creates without a widget.
            var handlerTypes = typeof(Eto.Widget).Assembly.GetTypes().Where(t =>
                t.IsInterface && t.IsNestedPublic && t.IsVisible && !t.ContainsGenericParameters
                && (typeof(Eto.Widget.IHandler).IsAssignableFrom(t) || t.Name == "IHandler"));
            foreach (var t in handlerTypes)
            {
                var factory = Delegate.CreateDelegate(typeof(Func<>).MakeGenericType(t), make.MakeGenericMethod(t));
                add.MakeGenericMethod(t).Invoke(this, new object[] { factory });
            }
        }

        static T MakeHandler<T>() where T : class => DispatchProxy.Create<T, EtoHandler>();
    }

    /// <summary>
    /// The one handler behind every Eto widget. Property setters store values (and call the widget's
    /// On&lt;Name&gt;Changed(EventArgs) when a value changes), getters return them, other methods do
    /// nothing and return the default of their return type, with these exceptions: Close raises the
    /// window's Closed, Invoke/AsyncInvoke run their action, and a MessageBox's ShowDialog asks
    /// through Rhino.UI.Dialogs.ShowMessage.
    /// </summary>
    public class EtoHandler : DispatchProxy
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>
        {
            ["Enabled"] = true, ["Visible"] = true, ["SelectedIndex"] = -1,
        };
        Eto.Widget widget;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            if (name == "get_Widget") return widget;
            if (name == "set_Widget") { widget = (Eto.Widget)args[0]; return null; }
            if (name.StartsWith("get_") && args.Length == 0) return Get(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_") && args.Length == 1)
            {
                string property = name.Substring(4);
                object old = Get(property, method.GetParameters()[0].ParameterType);
                lock (values) values[property] = args[0];
                if (!Equals(old, args[0])) CallWidget("On" + property + "Changed");
                return null;
            }
            switch (name)
            {
                case "Close": CallWidget("OnClosed"); break;
                case "Invoke":
                case "AsyncInvoke":
                    if (args.Length == 1 && args[0] is Action action) action();
                    break;
                case "ShowDialog":
                    if (method.DeclaringType == typeof(Eto.Forms.MessageBox.IHandler)) return AskMessage();
                    break;
            }
            return DefaultOf(method.ReturnType);
        }

        object Get(string property, Type type)
        {
            lock (values)
                return values.TryGetValue(property, out var value) ? value : DefaultOf(type);
        }

        static object DefaultOf(Type type) =>
            type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;

        void CallWidget(string methodName)
        {
            var target = widget?.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(EventArgs) }, null);
            if (target == null) return;
            try { target.Invoke(widget, new object[] { EventArgs.Empty }); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        Eto.Forms.DialogResult AskMessage()
        {
            var buttons = (Eto.Forms.MessageBoxButtons)Get("Buttons", typeof(Eto.Forms.MessageBoxButtons));
            var type = (Eto.Forms.MessageBoxType)Get("Type", typeof(Eto.Forms.MessageBoxType));
            var showButtons =
                buttons == Eto.Forms.MessageBoxButtons.OKCancel ? Rhino.UI.ShowMessageButton.OKCancel :
                buttons == Eto.Forms.MessageBoxButtons.YesNo ? Rhino.UI.ShowMessageButton.YesNo :
                buttons == Eto.Forms.MessageBoxButtons.YesNoCancel ? Rhino.UI.ShowMessageButton.YesNoCancel :
                Rhino.UI.ShowMessageButton.OK;
            var icon =
                type == Eto.Forms.MessageBoxType.Information ? Rhino.UI.ShowMessageIcon.Information :
                type == Eto.Forms.MessageBoxType.Warning ? Rhino.UI.ShowMessageIcon.Warning :
                type == Eto.Forms.MessageBoxType.Error ? Rhino.UI.ShowMessageIcon.Error :
                type == Eto.Forms.MessageBoxType.Question ? Rhino.UI.ShowMessageIcon.Question :
                Rhino.UI.ShowMessageIcon.None;
            var result = Rhino.UI.Dialogs.ShowMessage((string)Get("Text", typeof(string)),
                (string)Get("Caption", typeof(string)), showButtons, icon);
            switch (result)
            {
                case Rhino.UI.ShowMessageResult.OK: return Eto.Forms.DialogResult.Ok;
                case Rhino.UI.ShowMessageResult.Cancel: return Eto.Forms.DialogResult.Cancel;
                case Rhino.UI.ShowMessageResult.Yes: return Eto.Forms.DialogResult.Yes;
                case Rhino.UI.ShowMessageResult.No: return Eto.Forms.DialogResult.No;
                default: return Eto.Forms.DialogResult.None;
            }
        }
    }
}
