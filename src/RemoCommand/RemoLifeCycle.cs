/*
 * Handles connection lifecycle messages. On handshake it looks at is_fresh and whether the local
 * document has objects: a fresh session receives all local objects, a used session first asks the
 * user, and an empty document only sends a sync request. Disconnect closes the messenger, and ping
 * is only logged.
 */
using Grasshopper.Kernel;
using Newtonsoft.Json;
using System.Linq;
using RemoSharpRhino.UI;
using Rhino;
using Rhino.UI;
using DialogResult = Rhino.UI.ShowMessageResult;

namespace RemoSharpRhino.RemoCommand
{
    class RemoLifeCycle : RemoCommand
    {
        public LifeCycle life_cycle;
        /// <summary>
        /// Taken from the received message; this constructor always sets false, so a locally built
        /// command reports a used session.
        /// </summary>
        public bool is_fresh;

        public RemoLifeCycle() { }
        public RemoLifeCycle(string Username, string sessionId, LifeCycle lifeCycle)
        {
            this.command_type = CommandType.LifeCycle;
            this.username = Username;
            this.session_id = sessionId;
            this.life_cycle = lifeCycle;
            this.is_fresh = false;
        }

        /// <summary>
        /// Every reply goes through the window's messenger; life cycle values without a case here
        /// do nothing.
        /// </summary>
        public void Execute(GH_Document document, RemoSharpWindow panel)
        {
            var messenger = panel.messenger;
            switch (this.life_cycle)
            {
                case LifeCycle.handshake:
                    Utilities.Log($"Successfully connected to server as {messenger.username} in session {messenger.session_id}.");
                    var currentAllObjects = document.Objects;
                    // Fresh session with local objects: all current objects go out as one
                    // RemoCreate so the session starts from this document.
                    if (this.is_fresh && currentAllObjects.Count > 0)
                    {
                        // Send an object/data overwrite since there is a a new empty session
                        RemoCreate overwrite = new RemoCreate(messenger.username, messenger.session_id, document, currentAllObjects);
                        string serializedOverwrite = overwrite.Serialize();
                        messenger.SendMessage(serializedOverwrite);
                    }
                    else if (!this.is_fresh && currentAllObjects.Count > 0)
                    {
                        // session was already used, risk of potential conflict
                        var message = "The session you are connecting to already contains components.\nTo prevent potential conflicts or data inconsistencies, we strongly recommend starting with an empty document or initiating a new session.\nDo you want to proceed anyway?";
                        var caption = "Potential Session Conflict";
                        // Blocks on a Yes/No warning; Yes sends a sync request followed by all
                        // local objects, any other answer disconnects.
                        var result = Dialogs.ShowMessage(message, caption, ShowMessageButton.YesNo, ShowMessageIcon.Warning);

                        if (result == DialogResult.Yes)
                        {
                            // first send sync however which will lead other clients to send their local doc for us to select from
                            RemoLifeCycle sync = new RemoLifeCycle(messenger.username, messenger.session_id, LifeCycle.sync);
                            string serializedSync = sync.Serialize();
                            messenger.SendMessage(serializedSync);

                            // just send our existing objects.
                            RemoCreate overwrite = new RemoCreate(messenger.username, messenger.session_id, document, currentAllObjects);
                            string serializedOverwrite = overwrite.Serialize();
                            messenger.SendMessage(serializedOverwrite);
                        }
                        else
                        {
                            // Disconnects first, then runs UnlockOnAbort on the Rhino UI thread
                            // through InvokeOnUiThread.
                            panel.DisconnectFromServer();
                            RhinoApp.InvokeOnUiThread(() =>
                            {
                                panel.UnlockOnAbort();
                            });
                        }
                    }
                    else
                    {
                        // Send a Sync Notice if no data overwrite is needed
                        RemoLifeCycle sync = new RemoLifeCycle(messenger.username, messenger.session_id, LifeCycle.sync);
                        // Reached whenever the local document is empty, fresh session or not: only
                        // a sync request is sent.
                        string serializedSync = sync.Serialize();
                        messenger.SendMessage(serializedSync);
                    }
                    break;

                case LifeCycle.disconnect:
                    Utilities.Log("Successfully disconnected from the server.");

                    // Clean up connection
                    messenger.Close();
                    break;
                case LifeCycle.ping:
                    Utilities.Log("Ping received.");
                    break;
            }
        }
    }
}
