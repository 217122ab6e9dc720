/*
 * Adds a fixed set of buttons to the Grasshopper editor toolbar and turns their clicks into
 * serialized Remo commands. Each command goes out through the shared Messenger, tagged with its
 * username and session id. The subscription type decides whether the buttons are added, removed,
 * re-added or left alone. The parameter button toggles a SolutionExpired handler on each selected
 * object. After that, each expiry either sends a button command at once or feeds other parameter
 * updates into a trailing throttle. The throttle's pending message, last-send tick and one-shot
 * timer are shared by the event thread and the timer callback, and they are read and written only
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using RemoSharpRhino.RemoCommand;
using Rhino;
using System.Threading;

namespace RemoSharpRhino.UI
{
    public class CanvasButtonsManager
    {
        // Trailing-edge throttle: keeps sending RemoParameter updates at most this often
        private const long RemoParameterTrailingDelayMs = 300;
        /// <summary>
        /// Newest serialized update held back inside the throttle window. A later update in the
        /// same window replaces it, so only the last one of a burst is flushed.
        /// </summary>
        private string? _pendingRemoParameterMessage;
        /// <summary>
        /// Tick of the last real send, from Environment.TickCount64. Starting at zero makes elapsed
        /// equal the system uptime, so the first update is sent at once unless the machine has been
        /// up for less than 300 ms.
        /// </summary>
        private long _lastRemoParameterSendTickMs = 0;
        /// <summary>
        /// Guards the pending message, the last-send tick and the timer; every method ending in
        /// _NoLock expects its caller to hold this lock.
        /// </summary>
        private readonly object _remoParameterThrottleLock = new();
        /// <summary>
        /// One-shot flush timer. It is null whenever no flush is scheduled, is created lazily, and
        /// is disposed after each send.
        /// </summary>
        private System.Threading.Timer? _remoParameterFlushTimer;
        /// <summary>
        /// Objects whose SolutionExpired event is hooked; membership here decides whether a click
        /// on the parameter button hooks or unhooks an object.
        /// </summary>
        public List<IGH_DocumentObject> SubscribedObjects { get; private set; }

        public Messenger messenger;

        public CanvasButtonsManager(Messenger messenger)
        {
            this.messenger = messenger;
            SubscribedObjects = new List<IGH_DocumentObject>();
        }

        /// <summary>
        /// Reaches into the editor's control tree and casts the second child of its first control
        /// to a ToolStrip; the cast throws InvalidCastException if that control is not one.
        /// Resubscribe removes before adding, so the buttons end up appended at the end of the bar.
        /// </summary>
        public void AddInteractionButtonsToTopBar(SubscriptionType subscriptionType)
        {
            ToolStripItemCollection items = ((ToolStrip)Instances.DocumentEditor.Controls[0].Controls[1]).Items;
            switch (subscriptionType)
            {
                case SubscriptionType.Subscribe:
                    AddButtons(items);
                    break;
                case SubscriptionType.Unsubscribe:
                    RemoveButtons(items);
                    break;
                case SubscriptionType.Skip:
                    break;
                case SubscriptionType.Resubscribe:
                    RemoveButtons(items);
                    AddButtons(items);
                    break;
            }
        }

        /// <summary>
        /// Removes items by their Name key, and these keys must match the Name set on each button
        /// in AddButtons, so renaming a button means changing both places.
        /// </summary>
        static void RemoveButtons(ToolStripItemCollection items)
        {
            if (items.ContainsKey("Look"))
                items.RemoveByKey("Look");
            if (items.ContainsKey("Select"))
                items.RemoveByKey("Select");
            if (items.ContainsKey("RemoParam"))
                items.RemoveByKey("RemoParam");
            if (items.ContainsKey("SyncAnnotations"))
                items.RemoveByKey("SyncAnnotations");
            if (items.ContainsKey("SyncComponents"))
                items.RemoveByKey("SyncComponents");
            if (items.ContainsKey("ComponentInfo"))
                items.RemoveByKey("ComponentInfo");
        }

        /// <summary>
        /// Each button is added only when no item with its Name exists, so repeated Subscribe calls
        /// do not duplicate buttons. The order of these Add calls sets their left-to-right order on
        /// the bar.
        /// </summary>
        void AddButtons(ToolStripItemCollection items)
        {
            if (!items.ContainsKey("RemoParam"))
                items.Add(new ToolStripButton("🞛", Utilities.ImageFromBytes(Properties.Resources.RemoParam), (s, e) => RemoParamButton_OnValueChanged(s, e))
                {
                    AutoSize = true,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    Margin = new Padding(0, 0, 0, 0),
                    Name = "RemoParam",
                    Size = new System.Drawing.Size(28, 28),
                    ToolTipText = "Turn the parameter components shareable."
                });

            if (!items.ContainsKey("SyncComponents"))
                items.Add(new ToolStripButton("↺", Utilities.ImageFromBytes(Properties.Resources.SyncComponents),
                    (s, e) => SyncComponents_OnValueChanged(s, e))
                {
                    AutoSize = true,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    Margin = new Padding(0, 0, 0, 0),
                    Name = "SyncComponents",
                    Size = new System.Drawing.Size(28, 28),
                    ToolTipText = ("Synchronize Selected Components.")
                });

            if (!items.ContainsKey("SyncAnnotations"))
                items.Add(new ToolStripButton("🖉", Utilities.ImageFromBytes(Properties.Resources.Annotate), (s, e) => SyncAnnotations_OnValueChanged(s, e))
                {
                    AutoSize = true,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    Margin = new Padding(0, 0, 0, 0),
                    Name = "SyncAnnotations",
                    Size = new System.Drawing.Size(28, 28),
                    ToolTipText = "Synchronize Document Scribbles and Drawings."
                });

            if (!items.ContainsKey("Look"))
                items.Add(new ToolStripButton("👁", Utilities.ImageFromBytes(Properties.Resources.SyncCamera), (s, e) => LookButton_OnValueChanged(s, e))
                {
                    AutoSize = true,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    Margin = new Padding(0, 0, 0, 0),
                    Name = "Look",
                    Size = new System.Drawing.Size(28, 28),
                    ToolTipText = "Looks in the same spot in other connected GH documents."
                });

            if (!items.ContainsKey("Select"))
                items.Add(new ToolStripButton("👆", Utilities.ImageFromBytes(Properties.Resources.Select), (s, e) => SelectButton_OnValueChanged(s, e))
                {
                    AutoSize = true,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    Margin = new Padding(0, 0, 0, 0),
                    Name = "Select",
                    Size = new System.Drawing.Size(28, 28),
                    ToolTipText = "Selects components on other connected GH documents."
                });
            if (!items.ContainsKey("ComponentInfo"))
                items.Add(new ToolStripButton("𝑖", Utilities.ImageFromBytes(Properties.Resources.Info),
                    (s, e) => ComponentInfo_OnValueChanged(s, e))
                {
                    AutoSize = true,
                    DisplayStyle = ToolStripItemDisplayStyle.Image,
                    Margin = new Padding(0, 0, 0, 0),
                    Name = "ComponentInfo",
                    Size = new System.Drawing.Size(28, 28),
                    ToolTipText = "Display Component Information"
                });
        }

        private void ComponentInfo_OnValueChanged(object sender, EventArgs e)
        {
            // Carries only the sender's identity; no canvas data is read.
            RemoInfo remoInfo = new RemoInfo(messenger.username, messenger.session_id);
            messenger.SendMessage(remoInfo.Serialize());
        }

        void LookButton_OnValueChanged(object sender, EventArgs e)
        {
            // Reads the document and zoom from the active canvas rather than from
            // messenger.GHDocument, so the view sent is whatever canvas is showing.
            var doc = Instances.ActiveCanvas.Document;
            var zoom = Instances.ActiveCanvas.Viewport.Zoom;
            var evt = new RemoCanvasView(messenger.username, messenger.session_id, doc.SelectedObjects(), zoom);
            messenger.SendMessage(evt.Serialize());
        }

        void SelectButton_OnValueChanged(object sender, EventArgs e)
        {
            var doc = Instances.ActiveCanvas.Document;
            var selectedObjects = doc.SelectedObjects();
            // Only instance GUIDs are sent, so receivers must find the same objects by Guid.
            var guids = selectedObjects.Select(o => o.InstanceGuid).ToList();
            var evt = new RemoSelect(messenger.username, messenger.session_id, guids);
            messenger.SendMessage(evt.Serialize());
        }

        void SyncAnnotations_OnValueChanged(object s, EventArgs e)
        {
            var doc = messenger.GHDocument;
            if (doc == null) return;
            var canvas = Instances.ActiveCanvas;

            // Get the list of annotations from the Grasshopper document
            var remoteUpdateObjects = doc.Objects
                .Where(o => o is GH_Scribble || o is GH_Markup)
                .ToList();

            // See if any are selected - if so continue else
            var selected = remoteUpdateObjects.Any(o => o.Attributes.Selected);

            // With no annotation selected the user is asked first: No aborts, and Yes sends every
            // scribble and markup in the document.
            if (!selected)
            {
                // Just a message box, to say do you want to Sync everything, to cancel or ok
                Eto.Forms.DialogResult dialogResult = Eto.Forms.MessageBox.Show("There is no selected Scribble or Markup.\nDo you want to sync all Annotations?\nThis may take some time.",
                        "No Selection", Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Information, Eto.Forms.MessageBoxDefaultButton.Default);
                if (dialogResult == Eto.Forms.DialogResult.No)
                {
                    return;
                }
            }

            // Filter for selected items
            remoteUpdateObjects = selected
                ? remoteUpdateObjects.Where(o => o.Attributes.Selected).ToList()
                : remoteUpdateObjects;

            // Deselect all to avoid unwanted selections
            doc.DeselectAll();

            // Redraw Rhino
            Rhino.RhinoDoc.ActiveDoc.Views.Redraw();

            // The list was filtered before DeselectAll, so clearing the selection does not change
            // which annotations are sent.
            var evt = new RemoUpdateObject(messenger.username, messenger.session_id, doc, remoteUpdateObjects);
            messenger.SendMessage(evt.Serialize());
        }

        /// <summary>
        /// Toggles each selected object on its own. For example, with A already subscribed and B
        /// not, one click unsubscribes A and subscribes B. Invalidate redraws the canvas
        /// afterwards.
        /// </summary>
        private void RemoParamButton_OnValueChanged(object s, EventArgs e)
        {
            var doc = messenger.GHDocument;
            if (doc == null) return;
            var canvas = Instances.ActiveCanvas;

            foreach (var o in doc.SelectedObjects())
            {
                if (SubscribedObjects.Contains(o))
                {
                    // Uses the same method group as the subscription, so the delegates compare
                    // equal and the handler is really detached.
                    o.SolutionExpired -= SendRemoParameterCommand;
                    SubscribedObjects.Remove(o);
                }
                else
                {
                    o.SolutionExpired += SendRemoParameterCommand;
                    SubscribedObjects.Add(o);
                }
            }
            Instances.ActiveCanvas.Invalidate();
        }

        public void SendRemoParameterCommand(IGH_DocumentObject sender, GH_SolutionExpiredEventArgs e)
        {
            var doc = messenger.GHDocument;
            if (doc == null) return;

            switch (sender)
            {
                // Button objects skip the throttle, so every press and release expiry is sent
                // immediately.
                case GH_ButtonObject obj:
                    {
                        var boolEvt = new RemoParamButton(messenger.username, messenger.session_id, obj);

                        messenger.SendMessage(boolEvt.Serialize());
                        break;
                    }
                // All other objects go through the trailing throttle, so a fast-changing value,
                // such as a dragged slider, is sent at most about every 300 ms.
                default:
                    var evt = new RemoParameter(messenger.username, messenger.session_id, sender);
                    SendOrQueueRemoParameterMessage(evt.Serialize());
                    break;
            }
        }

        /// <summary>
        /// Example: the last send was at t=1000 and an update arrives at t=1100. Elapsed is 100,
        /// which is under 300, so it is stored and a flush is due in 200 ms. An update at 1250
        /// replaces it and moves the flush to 50 ms later. At 1300 the flush sends the latest
        /// update. The actual send happens after the lock is released.
        /// </summary>
        private void SendOrQueueRemoParameterMessage(string serializedMessage)
        {
            string? toSend = null;
            lock (_remoParameterThrottleLock)
            {
                var now = Environment.TickCount64;
                var elapsed = now - _lastRemoParameterSendTickMs;
                if (elapsed >= RemoParameterTrailingDelayMs)
                {
                    // Enough time passed – send immediately
                    _lastRemoParameterSendTickMs = now;
                    // Dropping the pending message and the timer on an immediate send keeps an
                    // older queued message from being flushed after this newer one.
                    _pendingRemoParameterMessage = null;
                    DisposeRemoParameterTimer_NoLock();
                    toSend = serializedMessage;
                }
                else
                {
                    // Inside trailing window – remember latest pending message and schedule flush
                    _pendingRemoParameterMessage = serializedMessage;
                    var delayRemaining = RemoParameterTrailingDelayMs - elapsed;
                    EnsureRemoParameterTimerScheduled_NoLock(delayRemaining);
                }
            }

            if (toSend != null)
            {
                messenger.SendMessage(toSend);
            }
        }

        private void EnsureRemoParameterTimerScheduled_NoLock(long dueMs)
        {
            // Keeps the due time between 1 and int.MaxValue ms because Timer takes an int, and the
            // Infinite period makes the timer fire only once.
            var clamped = (int)Math.Max(1, Math.Min(int.MaxValue, dueMs));
            if (_remoParameterFlushTimer == null)
            {
                _remoParameterFlushTimer = new System.Threading.Timer(_ => FlushPendingRemoParameterMessage(), null, clamped, Timeout.Infinite);
            }
            else
            {
                // Reschedules the existing timer instead of creating a second one, so at most one
                // flush is ever pending.
                _remoParameterFlushTimer.Change(clamped, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread from the timer callback.
        /// </summary>
        private void FlushPendingRemoParameterMessage()
        {
            string? toSend = null;
            lock (_remoParameterThrottleLock)
            {
                // Nothing is pending, for example after an immediate send already cleared it, so
                // the timer is simply released.
                if (_pendingRemoParameterMessage == null)
                {
                    DisposeRemoParameterTimer_NoLock();
                    return;
                }

                var now = Environment.TickCount64;
                var elapsed = now - _lastRemoParameterSendTickMs;
                // If a send happened after this flush was scheduled, the window restarts from that
                // send and the flush waits out the remaining time.
                if (elapsed < RemoParameterTrailingDelayMs)
                {
                    var delayRemaining = RemoParameterTrailingDelayMs - elapsed;
                    EnsureRemoParameterTimerScheduled_NoLock(delayRemaining);
                    return;
                }

                toSend = _pendingRemoParameterMessage;
                _pendingRemoParameterMessage = null;
                _lastRemoParameterSendTickMs = now;
                DisposeRemoParameterTimer_NoLock();
            }

            // Cannot be null here because the null case returned inside the lock.
            messenger.SendMessage(toSend!);
        }

        private void DisposeRemoParameterTimer_NoLock()
        {
            // Caller must hold the throttle lock; calling this twice is harmless because the field
            // is nulled.
            if (_remoParameterFlushTimer == null) return;
            _remoParameterFlushTimer.Dispose();
            _remoParameterFlushTimer = null;
        }

        void SyncComponents_OnValueChanged(object sender, EventArgs e)
        {
            var doc = Instances.ActiveCanvas.Document;
            var selectedObjects = doc.SelectedObjects().ToList();
            // More than 10 selected objects gives a Yes/No prompt. With 10 or fewer, an OK-only
            // notice is shown that cannot cancel the sync.
            if (selectedObjects.Count > 10)
            {
                Eto.Forms.DialogResult dialogResult = Eto.Forms.MessageBox.Show("There are more than 10 components selected.\nThis may freeze your computer for several minutes!.\nDo you want to continue?", "Too Many Components\nNote:\nPlease remember to rewire your synchronized component outputs afterwards as the may disconnect on the receiving computers!", Eto.Forms.MessageBoxButtons.YesNo, Eto.Forms.MessageBoxType.Information, Eto.Forms.MessageBoxDefaultButton.Default);
                if (dialogResult == Eto.Forms.DialogResult.No)
                {
                    return;
                }
            }
            else
            {
                Eto.Forms.MessageBox.Show("The selected components will be synchronized.\nPlease remember to rewire your synchronized component outputs afterwards as the may disconnect on the receiving computers!", "Synchronize Components", Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Information, Eto.Forms.MessageBoxDefaultButton.Default);
            }

            // The selection comes from the active canvas, while the document passed is
            // messenger.GHDocument.
            var evt = new RemoUpdateObject(messenger.username, messenger.session_id, messenger.GHDocument, selectedObjects);
            messenger.SendMessage(evt.Serialize());
        }
    }
}
