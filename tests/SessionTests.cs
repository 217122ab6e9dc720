/*
 * Drives the RemoSharp window end to end against a local server: login and logout, saved
 * credentials, the password toggle, the server and session id choices, connecting, leaving and
 * reconnecting. Each test opens a fresh window, acts on its Eto controls by name and checks the
 * labels, enabled states and messenger field left behind. A Peer joins the same session id to send
 * commands and read what the window sends, and Store gives the session a history before the window
 * connects, which changes the connect path.
 */
using System.IO;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using RemoSharpRhino.RemoCommand;
using RemoSharpRhino.UI;
using Xunit;
using static RemoSharpRhino.Tests.Host;
using EtoColor = Eto.Drawing.Color;

namespace RemoSharpRhino.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Names of the toolbar items a connection adds; the connect and leave tests check that all
        /// appear or that none remain.
        /// </summary>
        private static readonly string[] Buttons = { "RemoParam", "SyncComponents", "SyncAnnotations", "Look", "Select", "ComponentInfo" };

        /// <summary>
        /// Saved credentials live in this file under the user's application-data folder; the tests
        /// read and delete it directly.
        /// </summary>
        private static string CredentialsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RemoSharp", "credentials.json");

        /// <summary>The peer adds an object and waits until the server replays it, so it is stored.</summary>
        private static IGH_DocumentObject Store(Peer peer)
        {
            // The object is added to the peer's own document, so before the window connects it
            // exists only on the remote side.
            var remote = Add(new Param_Point(), 300, 100, peer.Doc);
            peer.Send(new RemoCreate(Peer.Name, peer.Session, peer.Doc, new[] { remote }));
            // The sync life-cycle command follows the create, and the ObjectAdd echo read next
            // shows the server has taken both before the caller continues.
            peer.Send(new RemoLifeCycle(Peer.Name, peer.Session, LifeCycle.sync));
            peer.Next(CommandType.ObjectAdd);
            return remote;
        }

        [Fact]
        public void LoginUnlocksTheSessionAndAWrongPasswordShowsTheServicesDetail()
        {
            var w = OpenWindow();
            // A wrong password keeps Connect disabled and recolors the status label and the
            // username box.
            Login(w, "wrong");
            Assert.Equal("Wrong password.", Status(w));
            Assert.Equal(EtoColor.FromArgb(255, 0, 0, 255), Ui(() => Get<Eto.Forms.Label>(w, "LoginStatusLabel").TextColor));
            Assert.Equal(EtoColor.FromArgb(255, 165, 0, 255), Ui(() => Get<Eto.Forms.TextBox>(w, "UsernameTextBox").BackgroundColor));
            Assert.False(Enabled(w, "ConnectButton"));

            // The second login, with no password argument, succeeds: the status shows the plan and
            // the login controls swap enabled state with the connection controls.
            Login(w);
            Assert.Equal("Plan: Free", Status(w));
            Assert.True(Enabled(w, "ServerAddressComboBox") && Enabled(w, "SessionIdTextBox") && Enabled(w, "ConnectButton"));
            Assert.False(Enabled(w, "UsernameTextBox") || Enabled(w, "PasswordBox") || Enabled(w, "LoginButton"));
        }

        [Fact]
        public void SavedCredentialsHoldThePasswordEncryptedAndFillTheNextWindow()
        {
            var w = OpenWindow();
            Ui(() => Get<Eto.Forms.CheckBox>(w, "SaveCredentialsCheckBox").Checked = true);
            Login(w);
            // The file must not hold the plain password, yet the next window fills the password
            // box from it, so the stored form can be turned back.
            Assert.DoesNotContain(Password, File.ReadAllText(CredentialsFile));

            w = OpenWindow();
            Assert.Equal(Email, Ui(() => Get<Eto.Forms.TextBox>(w, "UsernameTextBox").Text));
            Assert.Equal(Password, Ui(() => Get<Eto.Forms.PasswordBox>(w, "PasswordBox").Text));

            // Starting from no file, writing the same credentials twice must still read back the
            // original password, so a second write does not encode an already encoded value.
            File.Delete(CredentialsFile);
            var credentials = new Credentials(Email, Password);
            credentials.WriteToFile();
            credentials.WriteToFile();
            Assert.Equal(Password, Credentials.ReadFromFile().Password);

            // Writing the literal password "Password" leaves that same text in the file's Password
            // field.
            new Credentials(Email, "Password").WriteToFile();
            Assert.Equal("Password", (string)JObject.Parse(File.ReadAllText(CredentialsFile))["Password"]);
        }

        [Fact]
        public void LogoutLocksTheSessionAndEndsTheConnection()
        {
            var w = OpenWindow();
            Connect(w);
            // Logout from a connected window returns it to the login state, with every connection
            // control disabled and the messenger cleared.
            Click(w, "LogoutButton");
            Assert.True(Enabled(w, "UsernameTextBox") && Enabled(w, "PasswordBox") && Enabled(w, "LoginButton"));
            Assert.False(Enabled(w, "ServerAddressComboBox") || Enabled(w, "ConnectButton") || Enabled(w, "DisconnectButton"));
            Assert.Null(Ui(() => w.messenger));
        }

        [Fact]
        public void ShowPasswordSwapsTheBoxesAndMirrorsTheText()
        {
            var w = OpenWindow();
            Type(w, "PasswordBox", "abc");
            Ui(() => Get<Eto.Forms.CheckBox>(w, "ShowPasswordCheckBox").Checked = true);
            Assert.True(Ui(() => Get<Eto.Forms.TextBox>(w, "PasswordTextBox").Visible && !Get<Eto.Forms.PasswordBox>(w, "PasswordBox").Visible));
            Assert.Equal("abc", Ui(() => Get<Eto.Forms.TextBox>(w, "PasswordTextBox").Text));

            // The two password controls share their text whichever one is visible, so typing in
            // the shown box updates the hidden one.
            Type(w, "PasswordTextBox", "abcd");
            Assert.Equal("abcd", Ui(() => Get<Eto.Forms.PasswordBox>(w, "PasswordBox").Text));
            Ui(() => Get<Eto.Forms.CheckBox>(w, "ShowPasswordCheckBox").Checked = false);
            Assert.True(Ui(() => !Get<Eto.Forms.TextBox>(w, "PasswordTextBox").Visible && Get<Eto.Forms.PasswordBox>(w, "PasswordBox").Visible));
        }

        [Fact]
        public void ServerChoiceSetsTheAddressAndTheCustomRow()
        {
            var w = OpenWindow();
            // By default the address is the first preset, the custom box stays hidden and the
            // window keeps its base height.
            Assert.Equal("wss://production_ws_server_1.sync-service.example", Ui(() => Get<string>(w, "ServerAddress")));
            Assert.False(Ui(() => Get<Eto.Forms.TextBox>(w, "CustomServerAddressTextBox").Visible));
            Assert.Equal(362, Ui(() => w.Size.Height));

            // A custom choice shows the extra row, growing the window from 362 to 397, and the
            // address is stored with the surrounding spaces trimmed.
            ChooseServer(w, "  ws://example.test:1  ");
            Assert.True(Ui(() => Get<Eto.Forms.TextBox>(w, "CustomServerAddressTextBox").Visible));
            Assert.Equal(397, Ui(() => w.Size.Height));
            Assert.Equal("ws://example.test:1", Ui(() => Get<string>(w, "ServerAddress")));
        }

        [Fact]
        public void SessionIdIsALetterAnd23MoreAndCopiesToTheClipboard()
        {
            var w = OpenWindow();
            string id = Ui(() => Get<Eto.Forms.TextBox>(w, "SessionIdTextBox").Text);
            // The id is a lowercase letter followed by 23 lowercase letters or digits, 24
            // characters in all.
            Assert.Matches("^[a-z][a-z0-9]{23}$", id);
            Click(w, "SessionIdCopyButton");
            Assert.Equal(id, Ui(() => Eto.Forms.Clipboard.Instance.Text));
        }

        [Fact]
        public void ConnectNeedsADocumentAndAnAddress()
        {
            var w = OpenWindow();
            Login(w);
            // Recording Output's length first means only text written after this point is searched
            // for the message.
            int mark = Output.Length;
            // An address made only of whitespace counts as no address at all.
            ChooseServer(w, " ");
            Click(w, "ConnectButton");
            WaitForLine(mark, "Please select a server or enter a custom server address.");

            ChooseServer(w, $"ws://localhost:{Port}");
            var canvas = Canvas;
            // Connect is refused in both ways a document can be missing, the canvas having no
            // document or there being no active canvas; each sets the GH status label and leaves
            // messenger null.
            foreach (var missing in new Action[] { () => canvas.Document = null, () => typeof(Instances).GetProperty("ActiveCanvas").SetValue(null, null) })
            {
                Ui(missing);
                Click(w, "ConnectButton");
                Assert.Equal("No GH document found!", Ui(() => Get<Eto.Forms.Label>(w, "GHStatus").Text));
                Assert.Null(Ui(() => w.messenger));
            }
            // ActiveCanvas is restored the same way it was cleared, so later tests find the canvas
            // again.
            typeof(Instances).GetProperty("ActiveCanvas").SetValue(null, canvas);
        }

        [Fact]
        public void ConnectingAFreshSessionSendsTheLocalObjectsAndAddsTheToolbar()
        {
            var w = OpenWindow();
            var local = Add(new Param_Point(), 100, 100);
            // The peer joins the session id the window shows before the window connects, so it
            // receives the first sync.
            using var peer = new Peer(Ui(() => Get<Eto.Forms.TextBox>(w, "SessionIdTextBox").Text));
            Connect(w);
            // In a fresh session the window's local object comes out as the first ObjectAdd.
            Assert.Equal(local.InstanceGuid, (Guid)peer.Next(CommandType.ObjectAdd)["object_guids"][0]);
            Assert.All(Buttons, b => Assert.True(Ui(() => Toolbar.Items.ContainsKey(b))));
            Assert.False(Enabled(w, "UsernameTextBox") || Enabled(w, "ConnectButton"));
            Assert.True(Enabled(w, "DisconnectButton"));
        }

        [Fact]
        public void AUsedSessionAsksFirstAndYesSyncsBothWaysWhileNoAborts()
        {
            foreach (var answer in new[] { "No", "Yes" })
            {
                var w = OpenWindow();
                var local = Add(new Param_Point(), 100, 100);
                using var peer = new Peer(Ui(() => Get<Eto.Forms.TextBox>(w, "SessionIdTextBox").Text));
                var remote = Store(peer);
                Login(w);
                ChooseServer(w, $"ws://localhost:{Port}");
                int mark = Output.Length;
                // The click is queued through Later so this thread is free to answer the prompt
                // that connecting to a used session raises.
                Later(() => Get<Eto.Forms.Button>(w, "ConnectButton").PerformClick());
                Answer(mark, answer);
                if (answer == "No")
                {
                    // No must abort: the messenger is dropped and Connect is enabled again.
                    WaitFor(() => w.messenger == null && Get<Eto.Forms.Button>(w, "ConnectButton").Enabled, "the abort");
                    continue;
                }
                // Yes syncs both ways: the local object is sent out and the stored remote one is
                // built on the canvas.
                Assert.Equal(local.InstanceGuid, (Guid)peer.Next(CommandType.ObjectAdd)["object_guids"][0]);
                WaitFor(() => Canvas.Document.FindObject(remote.InstanceGuid, true) != null, "the replayed object");
            }
        }

        [Fact]
        public void AnEmptyDocumentSyncsAndBuildsTheReplayedObjects()
        {
            var w = OpenWindow();
            using var peer = new Peer(Ui(() => Get<Eto.Forms.TextBox>(w, "SessionIdTextBox").Text));
            var remote = Store(peer);
            Connect(w);
            WaitFor(() => Canvas.Document.FindObject(remote.InstanceGuid, true) != null, "the replayed object");
        }

        [Fact]
        public void DisconnectAndClosingLeaveTheSessionAndRemoveTheToolbar()
        {
            // The Disconnect button and closing the window must each leave the session, clear the
            // messenger and remove every toolbar item.
            foreach (var leave in new Action<RemoSharpWindow>[] { w => Click(w, "DisconnectButton"), w => Ui(() => w.Close()) })
            {
                var w = OpenWindow();
                string sid = Connect(w);
                int mark = Output.Length;
                leave(w);
                WaitForLine(mark, "left session '" + sid + "'");
                Assert.Null(Ui(() => w.messenger));
                Assert.DoesNotContain(Buttons, b => Ui(() => Toolbar.Items.ContainsKey(b)));
                // Control states are only checked while the plugin still reports the window open,
                // which may be false after Close.
                if (Plugin.WindowOpen) Assert.True(Enabled(w, "ConnectButton") && !Enabled(w, "DisconnectButton"));
            }
        }

        [Fact]
        public void TheMessengerReconnectsWhenTheServerComesBack()
        {
            var w = OpenWindow();
            string sid = Connect(w);
            var messenger = Ui(() => w.messenger);
            // After the server stops and restarts, the same messenger must rejoin the same session
            // within 15 seconds, and a mouse message sent afterwards must show up in the window's
            // OtherMice.
            Server.Stop();
            WaitFor(() => !messenger.IsConnected, "the drop");
            int mark = Output.Length;
            Server.Start();
            WaitForLine(mark, "joined session '" + sid + "'", 15000);
            using var peer = new Peer(sid);
            peer.Send(new RemoMouse(Peer.Name, sid, 5, 5, 1, 2, 3, 255));
            WaitFor(() => w.OtherMice.ContainsKey(Peer.Name), "a message after the reconnect");
        }
    }
}
