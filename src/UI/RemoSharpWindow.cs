/*
 * Hosts the collaboration window for a Grasshopper canvas. It logs in over HTTP, lets the user
 * pick a WebSocket server and a session ID, and while connected sends local canvas edits to the
 * other users and applies theirs. Connecting stores the active document, hooks document, canvas,
 * keyboard and timer events, and creates a Messenger; each received message goes through
 * HandleMessage to the matching command's Execute. The mouse handlers record the press and release
 * points, the active interaction and the selection, and the wire, move, delete and relay handlers
 * later read these shared fields. A one-second timer sends the local cursor, and the canvas
 * pre-paint draws other users' cursors, subscribed objects and recent authorship notes.
 * DisconnectFromServer unhooks everything and is reached by closing the window, logging out,
 * disconnecting or switching documents.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Newtonsoft.Json.Linq;
using RemoSharpRhino.RemoCommand;
using Rhino;
using WebSocketSharp;
using Eto.Forms;
using Eto.Drawing;
using RestSharp;
using Color = System.Drawing.Color;
using PointF = System.Drawing.PointF;
using RectangleF = System.Drawing.RectangleF;
using Pen = System.Drawing.Pen;
using FontFamily = System.Drawing.FontFamily;
using GraphicsPath = System.Drawing.Drawing2D.GraphicsPath;
using Size = Eto.Drawing.Size;
using Padding = Eto.Drawing.Padding;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;
using Keys = System.Windows.Forms.Keys;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace RemoSharpRhino.UI
{
    public class RemoSharpWindow : Form
    {
        public static string RemoSharpVersion = "4.0.0.4";
        public static string DISCONNECT_MESSAGE = "DISCONNECT";

        /// <summary>
        /// Set by StartComponentInfoDisplay. HighlightRemoParameters draws ComponentInfo only
        /// during the first 10 seconds after this moment.
        /// </summary>
        private DateTime componentInfoDisplayStart;

        /// <summary>
        /// Created in ConnectButton_Click and set to null by DisconnectFromServer. MouseTimer_Tick
        /// and the undo key handler check it for null. DisconnectFromServer unhooks the canvas and
        /// document handlers before it clears this field.
        /// </summary>
        public Messenger messenger;

        /// <summary>
        /// Interaction captured at mouse-down. ActiveCanvas_MouseUp reads this stored value, not
        /// the live one, to choose between wire, split and move messages.
        /// </summary>
        public IGH_MouseInteraction interaction;
        /// <summary>
        /// Canvas-space points of the last press and release. Their distance decides whether a
        /// release counts as a move. mouseUp is also the probe point used to find a relay's wire.
        /// </summary>
        public PointF mouseDown;
        public PointF mouseUp;
        /// <summary>
        /// Instance IDs of the selection at mouse-down, replaced at mouse-up. An empty array means
        /// nothing was selected.
        /// </summary>
        public Guid[] selectedGuids;
        /// <summary>
        /// Built anew on each connect from the messenger. HighlightRemoParameters reads its
        /// SubscribedObjects on every paint.
        /// </summary>
        public CanvasButtonsManager canvasButtonsManager;

        /// <summary>
        /// WebSocket address handed to the Messenger. The combo box, the custom address box and
        /// UpdateServerAddressUiState keep it current, and it is trimmed whenever it is taken from
        /// the custom box.
        /// </summary>
        private string ServerAddress;
        /// <summary>
        /// Relay remembered when exactly one relay is added. It is read once the undo record shows
        /// whether the relay was inserted.
        /// </summary>
        private GH_Relay relay;
        /// <summary>
        /// Owners of the recipients of any relays in the last non-empty mouse-up selection.
        /// Document_SolutionEnd sends updates for those still in the document after a relay is
        /// deleted.
        /// </summary>
        private IEnumerable<IGH_DocumentObject> relayRecipients;
        /// <summary>
        /// IDs of objects fed by the last mouse-up selection that are not selected themselves. They
        /// are passed to RemoDelete together with the deleted objects.
        /// </summary>
        private readonly HashSet<Guid> affectedRecipientGuids = new HashSet<Guid>();
        /// <summary>
        /// True between a Ctrl key-down and the matching key-up on the canvas.
        /// </summary>
        private bool controlDown;
        /// <summary>
        /// Cursor broadcast timer with a 1000 ms interval. ManageDocumentEventSubscription starts
        /// and stops it.
        /// </summary>
        private readonly System.Timers.Timer mouseTimer;

        private TextBox UsernameTextBox;
        private PasswordBox PasswordBox;
        /// <summary>
        /// Plain-text twin of PasswordBox. It is shown in place of PasswordBox while Show Password
        /// is checked.
        /// </summary>
        private TextBox PasswordTextBox;
        private CheckBox ShowPasswordCheckBox;
        private CheckBox SaveCredentialsCheckBox;
        private Button LogoutButton;
        private Button LoginButton;
        private Label LoginStatusLabel;
        private ComboBox ServerAddressComboBox;
        private TextBox CustomServerAddressTextBox;
        private TextBox SessionIdTextBox;
        private Button SessionIdCopyButton;
        private Button ConnectButton;
        private Button DisconnectButton;
        private Label GHStatus;

        /// <summary>
        /// Height-to-width ratios. The window height is the width times BaseRatio, plus one delta
        /// for each optional row that is shown: the error label and the custom address box.
        /// </summary>
        private double BaseRatio = 1.25;
        private double ErrorRatioDelta = 0.06;
        private double CustomServerRatioDelta = 0.06;
        private double ratio = 1.25;
        private int width = 290;
        /// <summary>
        /// Horizontal margin subtracted from the window width for the username box. The constructor
        /// sets it before the sections are built.
        /// </summary>
        private readonly int inset;
        public RemoSharpRhinoPlugin plugin;

        public GH_Document Document { get; private set; }

        public RemoMouse MouseLocation { get; set; }

        public Dictionary<string, RemoMouse> OtherMice { get; private set; }

        public RemoInfo ComponentInfo { get; set; }

        /// <summary>
        /// Built fresh on each call. The display name serves both as the combo box entry and as the
        /// key for looking up the address.
        /// </summary>
        private static Dictionary<string, string> ServerNames()
        {
            var titledAddresses = new Dictionary<string, string>
            {
                { "Japan Server 1", "wss://production_ws_server_1.sync-service.example" }
            };
            return titledAddresses;
        }

        private static string GenerateRandomSessionID()
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
            // GetInt32's upper bound is exclusive, so the first character comes only from indices
            // 0 to 25, the letters. The other 23 characters come from all 36, which gives 24
            // characters, within the text box's 25-character limit.
            var result = chars[RandomNumberGenerator.GetInt32(0, 26)].ToString();
            for (int i = 1; i < 24; i++)
            {
                result += chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }
            return result;
        }

        /// <summary>
        /// Resets the size fields. CustomServerRatioDelta becomes 0.12 here, overriding its 0.06
        /// initializer, so a visible custom address row adds 0.12 × 290 = 34.8 to the height.
        /// </summary>
        public void SetBaseSizeValues()
        {
            this.ErrorRatioDelta = 0.06;
            this.CustomServerRatioDelta = 0.12;
            this.BaseRatio = 1.25;
            this.ratio = this.BaseRatio;
            this.width = 290;
        }

        public RemoSharpWindow(RemoSharpRhinoPlugin plugin)
        {
            this.plugin = plugin;
            // Marks the plugin as having an open window and points it at this one. The Closed
            // handler clears the flag.
            this.plugin.WindowOpen = true;
            this.plugin.WindowDialogue = this;
            Padding = 5;
            SetBaseSizeValues();
            // 290 × 1.25 = 362.5, and Convert.ToInt32 rounds this to the even 362.
            Size = new Size(width, System.Convert.ToInt32(width * ratio));
            // With Padding 5 this is 27.5, rounded to the even 28, so the username box is 290 − 28
            // = 262 wide. It must be set before Content is built, because CreateLoginSection reads
            // it.
            inset = Convert.ToInt32(Padding.Left * 5.5);
            Icon = Utilities.EtoIconFromBytes(RemoSharpRhino.Properties.Resources.RemoSharpIcon);
            Resizable = false;

            // The section builders assign the control fields, so the controls exist only after
            // this initializer has run. The enabled-state lines below depend on that.
            Content = new TableLayout
            {
                Spacing = new Size(5, 0),
                Rows =
                {
                    CreateLoginSection(),
                    CreateLoginButtonsSection(),
                    CreateServerSection(),
                    CreateSessionSection(),
                    CreateConnectionButtons()
                }
            };
            // Until login succeeds, only the login controls can be used.
            ConnectButton.Enabled = false;
            DisconnectButton.Enabled = false;
            ServerAddressComboBox.Enabled = false;
            CustomServerAddressTextBox.Enabled = false;
            LogoutButton.Enabled = false;

            //Load Credentials
            Credentials credentials = Credentials.ReadFromFile();
            // Stored credentials replace the default username and fill the password box.
            UsernameTextBox.Text = credentials.Username;
            PasswordBox.Text = credentials.Password;

            OtherMice = new Dictionary<string, RemoMouse>();
            ComponentInfo = new RemoInfo();
            Random rnd = new Random();
            // Random colour with alpha 200 of 255 for this user's cursor as other users see it.
            Color mouseColor = Color.FromArgb(200, rnd.Next(0, 256), rnd.Next(0, 256), rnd.Next(0, 256));
            // The username and session ID are overwritten from the messenger on connect. x and y
            // start at 0, which the timer treats as not yet moved.
            MouseLocation = new RemoMouse(UsernameTextBox.Text, SessionIdTextBox.Text, 0, 0, mouseColor.R,
                mouseColor.G, mouseColor.B, mouseColor.A);

            //user status stuff
            this.mouseTimer = new System.Timers.Timer(1000);

            // Applies the initial server selection's visibility and the window height, now that
            // every control exists.
            UpdateServerAddressUiState();
            Closed += RemoSharpWindow_Closed;
        }

        /// <summary>
        /// Closing the window also tears down any live connection.
        /// </summary>
        private void RemoSharpWindow_Closed(object sender, EventArgs e)
        {
            this.plugin.WindowOpen = false;
            DisconnectFromServer();
        }

        private Control CreateLoginSection()
        {
            UsernameTextBox = new TextBox
            {
                Text = "RemoSharpUser",
                Height = 30,
                Width = Size.Width - inset
            };
            PasswordBox = new PasswordBox
            {
                PasswordChar = '*',
                Height = 30
            };

            PasswordTextBox = new TextBox
            {
                Visible = false,
                Height = 30
            };

            ShowPasswordCheckBox = new CheckBox
            {
                Text = "Show Password",
            };

            SaveCredentialsCheckBox = new CheckBox
            {
                Text = "Save Credentials"
            };

            var CheckBoxLayout = new StackLayout(SaveCredentialsCheckBox){
                Padding = new Padding(5, 0, 0, 0)
            };
            var PasswordCheckBoxLayout = new StackLayout(new StackLayoutItem[]{ShowPasswordCheckBox, CheckBoxLayout}){
                Padding = new Padding(0, 2),
                Orientation = Orientation.Horizontal
            };

            // Swaps which password box is visible and copies the text into the one being shown, so
            // the value survives the toggle.
            ShowPasswordCheckBox.CheckedChanged += (s, e) =>
            {
                bool isShowPasswordChecked = ShowPasswordCheckBox.Checked ?? false;

                PasswordBox.Visible = !isShowPasswordChecked;
                PasswordTextBox.Visible = isShowPasswordChecked;

                if (isShowPasswordChecked) PasswordTextBox.Text = PasswordBox.Text;
                else PasswordBox.Text = PasswordTextBox.Text;
            };

            // Each box copies into the other only while it is the visible one. When the hidden box
            // receives the text, its own handler sees it is hidden and does not copy back, so the
            // two TextChanged handlers cannot feed each other.
            PasswordTextBox.TextChanged += (s, e) =>
            {
                if (PasswordTextBox.Visible) PasswordBox.Text = PasswordTextBox.Text;
            };

            PasswordBox.TextChanged += (s, e) =>
            {
                if (PasswordBox.Visible) PasswordTextBox.Text = PasswordBox.Text;
            };

            Label emailLabel = new Label
            {
                Text = "Email:",
                TextColor = Colors.Black,
                TextAlignment = TextAlignment.Left
            };

            Label passwordLabel = new Label
            {
                Text = "Password:",
                TextColor = Colors.Black,
                TextAlignment = TextAlignment.Left
            };

            TableLayout loginLayout = new TableLayout
            {
                Width = this.Width,
                Rows =
                {
                    emailLabel,
                    UsernameTextBox,

                    passwordLabel,
                    PasswordBox,
                    PasswordTextBox,
                    PasswordCheckBoxLayout
                }
            };

            return loginLayout;
        }

        private Control CreateLoginButtonsSection()
        {
            LogoutButton = new Button()
            {
                Text = "Logout",
                Height = 30,
            };

            LoginButton = new Button()
            {
                Text = "Login",
                Height = 30,
            };

            LoginStatusLabel = new Label()
            {
                TextColor = Colors.Red,
                TextAlignment = TextAlignment.Left,
            };

            LogoutButton.Click += LogoutButton_Click;
            LoginButton.Click += LoginButton_Click;


            // Both cells scale, so the two buttons share the width equally.
            TableRow ButtonsRow = new TableRow(LogoutButton, LoginButton);
            ButtonsRow.Cells[0].ScaleWidth = true;
            ButtonsRow.Cells[1].ScaleWidth = true;
            ButtonsRow.ScaleHeight = false;

            TableLayout loginButtonsLayout = new TableLayout
            {
                Padding = new Padding(0, 5, 0, 0),
                Rows =
                {
                    ButtonsRow,
                    LoginStatusLabel,
                }
            };

            return loginButtonsLayout;
        }

        /// <summary>
        /// Posts the email and password as a JSON body. On 200 it reads plan_name and unlocks the
        /// server and session controls; on any other status it reads detail. The base address comes
        /// from SYNC_AUTH_URL when that variable is set.
        /// </summary>
        private async void LoginButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Setup connection and request
                var options = new RestClientOptions(Environment.GetEnvironmentVariable("SYNC_AUTH_URL") ?? $"https://www.sync-service.example")
                {
                    Timeout = TimeSpan.FromSeconds(10) // Wait for 10 seconds
                };

                RestClient client = new RestClient(options);
                var request = new RestRequest("/api/authenticate-and-get-features/", Method.Post);

                // Extract values from UI elements

                string email = UsernameTextBox.Text; // Value of email from UI
                string password = PasswordBox.Text; // Value of password from UI

                Credentials credentials = new Credentials(email, password);

                var body = new JObject
                {
                    ["email"] = email,
                    ["password"] = password
                }.ToString();
                // The JSON string is added as the raw request body, and the Content-Type header is
                // set explicitly to JSON.
                request.AddParameter("text/plain", body, ParameterType.RequestBody);
                request.AddHeader("Content-Type", "application/json");

                // Execute request
                RestResponse response = await client.ExecuteAsync(request);

                // Check if the status code OK (200)
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // A non-JSON reply makes JObject.Parse throw, and the catch below handles it.
                    JObject parsedJson = JObject.Parse(response.Content);

                    JToken plan_name = parsedJson["plan_name"];

                    // Set success state properties
                    LoginStatusLabel.Text = "Plan: " + plan_name.Value<string>();
                    LoginStatusLabel.TextColor = Eto.Drawing.Color.FromArgb(0, 0, 0, 255);
                    UsernameTextBox.BackgroundColor = Eto.Drawing.Color.FromArgb(255, 255, 255, 255); // Resetting to normal
                    PasswordBox.BackgroundColor = Eto.Drawing.Color.FromArgb(255, 255, 255, 255); // Resetting to normal

                    // Unlocks server and session selection. UpdateServerAddressUiState then
                    // enables the custom address box only if Custom Server is selected.
                    ServerAddressComboBox.Enabled = true;
                    SessionIdTextBox.Enabled = true;
                    ConnectButton.Enabled = true;
                    UpdateServerAddressUiState();

                    bool isFreeUser = plan_name.Value<string>().ToLower().Contains("free");

                    // if the save credentials checkbox is set to true, save the credentials
                    if (SaveCredentialsCheckBox.Checked == true) credentials.WriteToFile();

                    // Disables the email, password and Login controls and enables Logout. The two
                    // checkboxes are left as they are.
                    LockLoginInputs(true);
                }
                else
                {
                    // Error replies are read as JSON with a detail message. The message is shown
                    // in red and the inputs are tinted orange.
                    JObject parsedJson = JObject.Parse(response.Content);

                    JToken detail = parsedJson["detail"];

                    // Set errored state properties
                    LoginStatusLabel.Text = detail.Value<string>();
                    LoginStatusLabel.TextColor = Eto.Drawing.Color.FromArgb(255, 0, 0, 255);
                    UsernameTextBox.BackgroundColor = Eto.Drawing.Color.FromArgb(255, 165, 0, 255); // Orange color
                    PasswordBox.BackgroundColor = Eto.Drawing.Color.FromArgb(255, 165, 0, 255); // Orange color                
                }
            }
            catch (Exception conError)
            {
                // The 10-second timeout, network failures and parse errors all end here. They are
                // written to the Rhino command line and the window state is left unchanged.
                RhinoApp.WriteLine(conError.Message);
            }
        }

        private void LockLoginInputs(bool lockInputs)
        {
            UsernameTextBox.Enabled = !lockInputs;
            PasswordBox.Enabled = !lockInputs;
            LoginButton.Enabled = !lockInputs;
            LogoutButton.Enabled = lockInputs;
        }

        /// <summary>
        /// Returns the window to its logged-out state and drops any connection through
        /// DisconnectFromServer.
        /// </summary>
        private void LogoutButton_Click(object sender, EventArgs e)
        {
            UsernameTextBox.Enabled = true;
            PasswordBox.Enabled = true;
            LoginButton.Enabled = true;
            LogoutButton.Enabled = false;

            ServerAddressComboBox.Enabled = false;
            CustomServerAddressTextBox.Enabled = false;
            ConnectButton.Enabled = false;
            DisconnectButton.Enabled = false;

            DisconnectFromServer();
        }

        private Control CreateServerSection()
        {
            ServerAddressComboBox = new ComboBox
            {
                Height = 30,
            };

            ServerAddressComboBox.Items.Clear();
            foreach (var entry in ServerNames())
            {
                ServerAddressComboBox.Items.Add(entry.Key);
            }
            // Custom Server is added after the named servers, so it is the last entry.
            ServerAddressComboBox.Items.Add("Custom Server");
            ServerAddressComboBox.SelectedIndexChanged += ServerAddressComboBox_SelectedIndexChanged;

            CustomServerAddressTextBox = new TextBox
            {
                Height = 30,
                Text = "ws://localhost:18580"
            };
            CustomServerAddressTextBox.TextChanged += CustomServerAddressTextBox_TextChanged;
            

            //Default to first server
            ServerAddressComboBox.SelectedIndex = 0;
            // Hidden at start. UpdateServerAddressUiState shows it whenever Custom Server is the
            // selection.
            CustomServerAddressTextBox.Visible = false;

            Label serverAddressLabel = new Label
            {
                Text = "Server Address:",
                TextColor = Colors.Black,
                TextAlignment = TextAlignment.Left
            };

            var serverSelectLayout = new TableLayout
            {
                Rows =
                {
                    serverAddressLabel,
                    ServerAddressComboBox,
                    CustomServerAddressTextBox
                }
            };

            return serverSelectLayout;
        }

        /// <summary>
        /// The null checks cover calls made while the section is still being built. Named entries
        /// map through ServerNames; Custom Server takes the trimmed text of the custom box.
        /// </summary>
        private void ServerAddressComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ServerAddressComboBox == null || CustomServerAddressTextBox == null) return;

            string selected = ServerAddressComboBox.SelectedKey;

            // With no selection, ServerAddress keeps its previous value.
            if (selected != null)
            {
                if (selected == "Custom Server")
                {
                    ServerAddress = CustomServerAddressTextBox.Text?.Trim();
                }
                else
                {
                    ServerAddress = ServerNames()[selected];
                }
            }

            UpdateServerAddressUiState();
        }

        /// <summary>
        /// Edits take effect only while Custom Server is selected, so typing never overwrites a
        /// named server's address.
        /// </summary>
        private void CustomServerAddressTextBox_TextChanged(object sender, EventArgs e)
        {
            string selected = ServerAddressComboBox.SelectedKey;

            if (selected != null && selected == "Custom Server")
            {
                ServerAddress = CustomServerAddressTextBox.Text?.Trim();
            }
        }

        //"Session ID: "
        private Control CreateSessionSection()
        {
            // Users may edit this text. It is read as the session ID when Connect is pressed.
            SessionIdTextBox = new TextBox
            {
                Text = GenerateRandomSessionID(),
                Height = 30,
            };
            SessionIdCopyButton = new Button
            {
                Text = "\U0001F4CB",
                Width = 30,
            };
            SessionIdCopyButton.Click += SessionIdCopyButton_Click;
            SessionIdTextBox.MaxLength = 25;

            TableRow sessionIdTableRow = new TableRow(SessionIdTextBox, SessionIdCopyButton);
            sessionIdTableRow.Cells[0].ScaleWidth = true;

            Label sessionLabel = new Label
            {
                Text = "Session Id:",
                TextColor = Colors.Black,
                TextAlignment = TextAlignment.Left
            };

            var sessionIdLayout = new TableLayout
            {
                Padding = new Padding(0, 3),
                Rows =
                {
                    sessionLabel,
                    sessionIdTableRow
                }
            };

            return sessionIdLayout;
        }
        private void SessionIdCopyButton_Click(object sender, EventArgs e)
        {
            Eto.Forms.Clipboard.Instance.Text = SessionIdTextBox.Text;
        }

        //Connect button: "Connect"
        private Control CreateConnectionButtons()
        {
            ConnectButton = new Button
            {
                Text = "Connect",
                Height = 30,
            };

            DisconnectButton = new Button
            {
                Text = "Disconnect",
                Enabled = false,
                Height = 30,
            };

            ConnectButton.Click += ConnectButton_Click;
            DisconnectButton.Click += DisconnectButton_Click;

            TableRow ButtonsRow = new TableRow(DisconnectButton, ConnectButton);
            ButtonsRow.Cells[0].ScaleWidth = true;
            ButtonsRow.Cells[1].ScaleWidth = true;
            ButtonsRow.ScaleHeight = false;

            // Collapsed to height 1 while hidden. AddDocumentError grows it to 14 and adds
            // ErrorRatioDelta to the window height.
            GHStatus = new Label
            {
                TextColor = Colors.Red,
                TextAlignment = TextAlignment.Left,
                Visible = false,
                Height = 1
            };

            var connectionButtonsLayout = new TableLayout
            {
                Padding = new Padding(0, 3),
                Rows =
                {
                    ButtonsRow,
                    GHStatus
                }
            };

            return connectionButtonsLayout;
        }

        /// <summary>
        /// Unlike Logout, this keeps the login locked, so the user can reconnect without logging in
        /// again.
        /// </summary>
        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            DisconnectFromServer();
            ServerAddressComboBox.Enabled = true;
            SessionIdTextBox.Enabled = true;
            ConnectButton.Enabled = true;
            DisconnectButton.Enabled = false;
            UpdateServerAddressUiState();
        }

        /// <summary>
        /// Guards run in order: a server address, then a Grasshopper canvas, then a document on
        /// that canvas. Only the last two show the in-window error row.
        /// </summary>
        private void ConnectButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ServerAddress))
            {
                Utilities.Log("Please select a server or enter a custom server address.");
                return;
            }

            GH_Canvas activeCanvas = Grasshopper.Instances.ActiveCanvas;

            if (activeCanvas == null)
            {
                Utilities.Log("Grasshopper is not running! Please run the command 'Grasshopper'");
                AddDocumentError(true);
                return;
            }

            GH_Document activeDocument = activeCanvas.Document;

            if (activeDocument == null)
            {
                Utilities.Log("No active document found! Please start a Grasshopper document.");
                AddDocumentError(true);
                return;
            }

            // Start the client sender
            Document = Grasshopper.Instances.ActiveCanvas.Document;
            // Document has to be assigned first, because subscribing attaches handlers to its
            // ObjectsAdded and ObjectsDeleted events.
            ManageDocumentEventSubscription(true);

            // The username, password and session ID are read from the text boxes here. Edits made
            // after connecting do nothing until the next connect.
            messenger = new Messenger(ServerAddress, UsernameTextBox.Text, PasswordBox.Text, SessionIdTextBox.Text, true, Document, this);
            // Cursor messages are sent under the messenger's username and session ID, not the
            // values captured when the window opened.
            MouseLocation.username = messenger.username;
            MouseLocation.session_id = messenger.session_id;

            // Locks every input while connected. DisconnectButton_Click, LockInputs(false) and
            // UnlockOnAbort each reopen the connection controls.
            UsernameTextBox.Enabled = false;
            PasswordBox.Enabled = false;
            ShowPasswordCheckBox.Enabled = false;
            SaveCredentialsCheckBox.Enabled = false;
            LoginButton.Enabled = false;

            ServerAddressComboBox.Enabled = false;
            CustomServerAddressTextBox.Enabled = false;
            SessionIdTextBox.Enabled = false;
            ConnectButton.Enabled = false;
            DisconnectButton.Enabled = true;
            // Clears any earlier no-document error and shrinks the window back.
            AddDocumentError(false);

            // Add interaction buttons to the Grasshopper top bar
            canvasButtonsManager = new CanvasButtonsManager(messenger);
            canvasButtonsManager.AddInteractionButtonsToTopBar(SubscriptionType.Subscribe);

            // Start listening for messages
            messenger.StartReceiving(message => HandleMessage(message));
        }

        /// <summary>
        /// Shows or hides the error row and resizes the window. With the error shown and no custom
        /// row, the height is 290 × 1.31 = 379.9, which rounds to 380.
        /// </summary>
        private void AddDocumentError(bool add)
        {
            if (add)
            {
                GHStatus.Text = "No GH document found!";
                GHStatus.Visible = true;
                GHStatus.Height = 14;
            }
            else
            {
                GHStatus.Text = "";
                GHStatus.Visible = false;
                GHStatus.Height = 1;
            }
            UpdateWindowSizeFromCurrentUiState();
        }

        /// <summary>
        /// CustomServerAddressTextBox is not set here. UpdateServerAddressUiState derives its state
        /// from the combo box's enabled state and selection.
        /// </summary>
        private void LockInputs(bool lockInputs)
        {
            UsernameTextBox.Enabled = !lockInputs;
            PasswordBox.Enabled = !lockInputs;
            ShowPasswordCheckBox.Enabled = !lockInputs;
            SaveCredentialsCheckBox.Enabled = !lockInputs;
            LoginButton.Enabled = !lockInputs;

            ServerAddressComboBox.Enabled = !lockInputs;
            SessionIdTextBox.Enabled = !lockInputs;
            ConnectButton.Enabled = !lockInputs;
            DisconnectButton.Enabled = lockInputs;
            UpdateServerAddressUiState();
        }

        /// <summary>
        /// The custom row is shown whenever Custom Server is selected, but it can be edited only
        /// while the combo box is enabled, so it locks along with the rest during a connection.
        /// </summary>
        private void UpdateServerAddressUiState()
        {
            if (ServerAddressComboBox == null || CustomServerAddressTextBox == null) return;

            bool isCustomSelected = ServerAddressComboBox.SelectedKey?.ToString() == "Custom Server";
            bool shouldEnableCustomField = isCustomSelected && ServerAddressComboBox.Enabled;

            CustomServerAddressTextBox.Visible = isCustomSelected;
            CustomServerAddressTextBox.Enabled = shouldEnableCustomField;

            // Re-reads the custom address, so ServerAddress matches the box after any change of
            // selection or enabled state.
            if (isCustomSelected)
            {
                ServerAddress = CustomServerAddressTextBox.Text?.Trim();
            }

            // Keep dialog height in sync with visible custom-server row.
            UpdateWindowSizeFromCurrentUiState();
            Content?.Invalidate();
        }

        /// <summary>
        /// In the worst case both rows are shown: 1.25 + 0.06 + 0.12 = 1.43, and 290 × 1.43 =
        /// 414.7, which rounds to 415.
        /// </summary>
        private void UpdateWindowSizeFromCurrentUiState()
        {
            bool hasGHError = GHStatus != null && GHStatus.Visible;
            bool isCustomServerVisible = CustomServerAddressTextBox != null && CustomServerAddressTextBox.Visible;

            ratio = BaseRatio + (hasGHError ? ErrorRatioDelta : 0.0) + (isCustomServerVisible ? CustomServerRatioDelta : 0.0);
            Size = new Size(width, System.Convert.ToInt32(width * ratio));
        }
        
        /// <summary>
        /// Hooking expects an active canvas and an assigned Document. Unhooking returns early when
        /// there is no canvas and skips the document events when Document is null. Removing a
        /// handler that was never added has no effect, so unhooking more than once does no harm.
        /// </summary>
        public void ManageDocumentEventSubscription(bool enable)
        {
            GH_Canvas activeCanvas = Grasshopper.Instances.ActiveCanvas;

            if (enable)
            {
                Document.ObjectsAdded += Document_ObjectsAdded;
                Document.ObjectsDeleted += Document_ObjectsDeleted;
                activeCanvas.MouseDown += ActiveCanvas_MouseDown;
                activeCanvas.MouseUp += ActiveCanvas_MouseUp;
                activeCanvas.MouseMove += ActiveCanvas_MouseMove;
                activeCanvas.CanvasPrePaintObjects += HighlightRemoParameters;
                activeCanvas.DocumentChanged += ActiveCanvas_DocumentChanged;
                activeCanvas.KeyDown += Canvas_KeyDown;
                activeCanvas.KeyUp += Canvas_KeyUp;
                // AutoReset keeps the timer firing every second until it is unhooked.
                mouseTimer.Elapsed += MouseTimer_Tick;
                mouseTimer.AutoReset = true;
                mouseTimer.Enabled = true;
            }
            else
            {
                if (activeCanvas == null)
                    return;

                activeCanvas.MouseDown -= ActiveCanvas_MouseDown;
                activeCanvas.MouseUp -= ActiveCanvas_MouseUp;
                activeCanvas.MouseMove -= ActiveCanvas_MouseMove;
                activeCanvas.CanvasPrePaintObjects -= HighlightRemoParameters;
                activeCanvas.DocumentChanged -= ActiveCanvas_DocumentChanged;
                activeCanvas.KeyDown -= Canvas_KeyDown;
                activeCanvas.KeyUp -= Canvas_KeyUp;
                mouseTimer.Elapsed -= MouseTimer_Tick;
                mouseTimer.AutoReset = false;
                mouseTimer.Enabled = false;

                if (Document == null)
                    return;

                Document.ObjectsAdded -= Document_ObjectsAdded;
                Document.ObjectsDeleted -= Document_ObjectsDeleted;
            }
        }

        /// <summary>
        /// Attaches or detaches the DisplayExpired listener, which Component_DisplayExpired uses to
        /// broadcast scribble edits.
        /// </summary>
        public void ManageObjectEventSubscription(bool enable, IGH_DocumentObject component)
        {
            if (enable)
            {
                component.DisplayExpired += Component_DisplayExpired;
            }
            else
            {
                component.DisplayExpired -= Component_DisplayExpired;
            }
        }

        /// <summary>
        /// The local undo stack is cleared on Ctrl and on Ctrl+Z, so local undo has nothing to
        /// revert. Only a RemoUndo is sent to the session. controlDown covers a Z that arrives
        /// without the Control flag while Ctrl is held; Canvas_KeyUp clears it.
        /// </summary>
        private void Canvas_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey)
            {
                Document.UndoServer.Clear();
                controlDown = true;
            }
            else if ((e.Control || controlDown) && e.KeyCode == Keys.Z)
            {
                Document.UndoServer.Clear();

                // Only a messenger that reports itself as really connected gets the undo message.
                // Otherwise Ctrl+Z just clears the local undo stack.
                if (messenger != null && messenger.IsReallyConnected)
                {
                    RemoUndo undo = new RemoUndo(messenger.username, messenger.session_id);
                    messenger.SendMessage(undo.Serialize());
                }
            }
        }

        private void Canvas_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ControlKey) controlDown = false;
        }

        /// <summary>
        /// Every added object gets the DisplayExpired handler. A single added relay is remembered,
        /// and the undo-state handler waits for the undo record to show whether it was an
        /// insertion. All added objects are then sent together in one RemoCreate.
        /// </summary>
        private void Document_ObjectsAdded(object sender, GH_DocObjectEventArgs e)
        {
            foreach (var obj in e.Objects)
            {
                ManageObjectEventSubscription(true, obj);

                if (obj is GH_Relay relay && e.ObjectCount == 1)
                {
                    this.relay = relay;
                    Document.UndoStateChanged += Document_Relay_Added_UndoStateChanged;
                }
            }

            // Nothing is sent for an empty add.
            if (e.ObjectCount < 1) return;

            RemoCreate remoCreate = new RemoCreate(messenger.username, messenger.session_id, messenger.GHDocument, e.Objects);

            messenger.SendMessage(remoCreate.Serialize());
        }

        /// <summary>
        /// Runs on every undo-state change until a relay-related record other than Remove Relay
        /// appears. It then unhooks itself and sends the affected objects once.
        /// </summary>
        private void Document_Relay_Added_UndoStateChanged(object sender, GH_DocUndoEventArgs e)
        {
            string undoName = Document.UndoServer.FirstUndoName;

            if (string.IsNullOrEmpty(undoName) || !undoName.ToLower().Contains("relay"))
                return;

            if (undoName.Equals("Remove Relay"))
                return;

            // Only an insertion includes the relay itself. For any other relay record, only the
            // recipients' owners are sent.
            bool added = undoName.Equals("Insert Relay");

            Document.UndoStateChanged -= Document_Relay_Added_UndoStateChanged;

            // This local hides the field of the same name. It reads the remembered relay's current
            // recipients.
            var relayRecipients = relay.Recipients;
            var affectedObjects = new HashSet<IGH_DocumentObject>();
            if (added) affectedObjects.Add(relay);

            // With no recipients, the target is recovered from the wire under the last mouse-up
            // point within 8 units, if there is one.
            if (relayRecipients.Count > 0)
            {
                foreach (var recipient in relayRecipients)
                {
                    // A param owned by a component is replaced by its component, so whole
                    // components are sent.
                    if (recipient.Attributes.Parent == null)
                        affectedObjects.Add(recipient);
                    else
                        affectedObjects.Add(recipient.Attributes.Parent.DocObject);
                }
            }
            else
            {
                IGH_Param source = null;
                IGH_Param target = null;
                Document.FindWireAt(mouseUp, 8, ref source, ref target);
                if (target != null && target.Attributes.Parent == null)
                    affectedObjects.Add(target);
                else if (target != null)
                    affectedObjects.Add(target.Attributes.Parent.DocObject);
            }

            RemoUpdateObject remoUpdateObject = new RemoUpdateObject(messenger.username, messenger.session_id, Document, affectedObjects);
            // Blocks the calling thread for 50 ms before sending. The message has already been
            // built at this point.
            System.Threading.Thread.Sleep(50);
            messenger.SendMessage(remoUpdateObject.Serialize());
        }

        /// <summary>
        /// Only deletions from the connected document are sent. The delete carries the downstream
        /// IDs gathered at the last mouse-up. If a relay was among the deleted objects, a
        /// SolutionEnd handler is armed to send the former relay recipients.
        /// </summary>
        private void Document_ObjectsDeleted(object sender, GH_DocObjectEventArgs e)
        {
            if (e.ObjectCount < 1) return;
            GH_Canvas activeCanvas = Grasshopper.Instances.ActiveCanvas;
            GH_Document currentDoc = activeCanvas?.Document;

            if (currentDoc == null || Document != currentDoc) return;

            bool wireDeleted = e.Objects.Any(obj => obj is GH_Relay);
            var deletedGuids = new HashSet<Guid>(e.Objects.Select(obj => obj.InstanceGuid));

            RemoDelete remoDelete = new RemoDelete(
                messenger.username,
                messenger.session_id,
                e.Objects,
                affectedRecipientGuids
            );

            messenger.SendMessage(remoDelete.Serialize());

            // Waits for the solution that follows the delete, so the update reflects the
            // recomputed recipients.
            if (wireDeleted)
            {
                Document.SolutionEnd += Document_SolutionEnd;
            }
        }

        /// <summary>
        /// Fires once: it unhooks itself first. FindObject filters out recipients that were deleted
        /// as well; if none remain, nothing is sent.
        /// </summary>
        private void Document_SolutionEnd(object sender, GH_SolutionEventArgs e)
        {
            Document.SolutionEnd -= Document_SolutionEnd;

            if (relayRecipients != null)
            {
                var objects = relayRecipients
                    .Where(o => Document.FindObject(o.InstanceGuid, false) != null)
                    .ToList();

                if (objects.Count < 1) return;
                Thread.Sleep(50);
                RemoUpdateObject remoUpdate = new RemoUpdateObject(messenger.username, messenger.session_id, Document, objects);
                messenger.SendMessage(remoUpdate.Serialize());
            }
        }

        /// <summary>
        /// Records the press point, the selection and the active interaction. For wire
        /// interactions, the document handlers are unhooked while Utilities.UpdateWires runs, so
        /// any adds or deletes it causes do not reach them; re-hooking also restarts the cursor
        /// timer. Any exception is swallowed.
        /// </summary>
        private void ActiveCanvas_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                GH_Canvas c = (sender as GH_Canvas);
                // Converts the control-space mouse position into canvas coordinates through the
                // viewport.
                GH_CanvasMouseEvent ghMouseEvent = new GH_CanvasMouseEvent(c.Viewport, e);
                mouseDown = ghMouseEvent.CanvasLocation;
                var objs = c.Document.SelectedObjects();
                selectedGuids = c.Document.SelectedCount > 0
                    ? objs.Select(obj => obj.InstanceGuid).ToArray()
                    : Array.Empty<Guid>();

                //Wire? Update the wire
                interaction = c.ActiveInteraction;
                if (interaction is GH_WireInteraction || interaction is GH_RewireInteraction)
                {
                    ManageDocumentEventSubscription(false);
                    Utilities.UpdateWires(Document);
                    ManageDocumentEventSubscription(true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends at most one edit message per release. Wire interactions send a RemoWire, a split
        /// sends the positions of every object, and otherwise a left drag of more than 3 units with
        /// a selection sends the dragged objects. For example, a press at (10,10) and release at
        /// (13,14) give distance 5, which counts as a move.
        /// </summary>
        private void ActiveCanvas_MouseUp(object sender, MouseEventArgs e)
        {
            GH_Canvas c = (sender as GH_Canvas);
            GH_CanvasMouseEvent ghMouseEvent = new GH_CanvasMouseEvent(c.Viewport, e);
            mouseUp = ghMouseEvent.CanvasLocation;

            var mouseDeltaDistance = Math.Sqrt(Math.Pow(mouseUp.X - mouseDown.X, 2) + Math.Pow(mouseUp.Y - mouseDown.Y, 2));

            MouseButtons button = e.Button;

            bool noObjSelected = selectedGuids == null || selectedGuids.Length == 0;



            if (interaction is GH_WireInteraction || interaction is GH_RewireInteraction)
            {
                SendRemoWireCommand(interaction);
            }
            else if (interaction is GH_SplitInteraction)
            {
                // A split can shift many objects, so every object in the document is sent.
                IList<IGH_DocumentObject> allObjs = messenger.GHDocument.Objects;
                RemoMove remoMove = new RemoMove(messenger.username, messenger.session_id, allObjs);
                messenger.SendMessage(remoMove.Serialize());
            }
            else if ((button == MouseButtons.Left) & (mouseDeltaDistance > 3) & !noObjSelected)
            {
                // IDs of objects that are no longer in the document are dropped.
                var selectedObjs = selectedGuids
                    .Select(o => Document.FindObject(o, false))
                    .Where(o => o != null)
                    .ToList();

                RemoMove remoMove = new RemoMove(messenger.username, messenger.session_id, selectedObjs);
                messenger.SendMessage(remoMove.Serialize());
            }

            var tempSelectedObjs = c.Document.SelectedObjects();

            // Rebuilt on each release from the current selection, so a later delete uses the state
            // from the last mouse-up.
            affectedRecipientGuids.Clear();

            var selectedObjectGuids = new HashSet<Guid>(tempSelectedObjs.Select(obj => obj.InstanceGuid));

            foreach (var onScreenObj in tempSelectedObjs)
            {
                // A component's recipients come from all of its output params. Each recipient
                // param is mapped to its owning component, or kept as itself if it stands alone.
                if (onScreenObj is IGH_Component selectedComponent)
                {
                    foreach (var outputParam in selectedComponent.Params.Output)
                    {
                        foreach (var recipient in outputParam.Recipients)
                        {
                            var recipientParent = recipient.Attributes?.Parent?.DocObject;
                            var recipientGuid =
                                recipientParent != null ? recipientParent.InstanceGuid : recipient.InstanceGuid;

                            // Selected targets are left out. For example, selecting A wired into B
                            // and C, with C also selected, records only B.
                            if (!selectedObjectGuids.Contains(recipientGuid))
                            {
                                affectedRecipientGuids.Add(recipientGuid);
                            }
                        }
                    }
                }
                else if (onScreenObj is IGH_Param selectedParam)
                {
                    foreach (var recipient in selectedParam.Recipients)
                    {
                        var recipientParent = recipient.Attributes?.Parent?.DocObject;
                        var recipientGuid =
                            recipientParent != null ? recipientParent.InstanceGuid : recipient.InstanceGuid;

                        if (!selectedObjectGuids.Contains(recipientGuid))
                        {
                            affectedRecipientGuids.Add(recipientGuid);
                        }
                    }
                }
            }

            // Replaces the mouse-down selection with the selection after the release.
            selectedGuids = c.Document.SelectedCount > 0
                ? tempSelectedObjs.Select(obj => obj.InstanceGuid).ToArray()
                : Array.Empty<Guid>();

            // Updated only when something is selected; a release with nothing selected keeps the
            // previous set. A selection without relays stores an empty set.
            if (tempSelectedObjs.Count > 0)
            {
                var senderRecipients = new HashSet<IGH_DocumentObject>();

                foreach (var obj in tempSelectedObjs)
                {
                    if (obj is GH_Relay relay)
                    {
                        foreach (var param in relay.Recipients)
                        {
                            // A param with a parent is recorded as its component.
                            var recipient = param.Attributes.Parent?.DocObject ?? param;
                            senderRecipients.Add(recipient);
                        }
                    }
                }

                relayRecipients = senderRecipients;
            }
        }

        /// <summary>
        /// Reads the private m_source and m_target fields of the Grasshopper interaction by
        /// reflection. If either is null, nothing is sent. Both params are reported by their owning
        /// component's ID, or by their own ID when they stand alone.
        /// </summary>
        private void SendRemoWireCommand(object interaction)
        {
            Type type = interaction is GH_WireInteraction ? typeof(GH_WireInteraction) : typeof(GH_RewireInteraction);

            IGH_Param source = (IGH_Param)type.GetField("m_source", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(interaction);
            IGH_Param target = (IGH_Param)type.GetField("m_target", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(interaction);

            if (source == null || target == null) return;

            var sourceObject = source.Attributes.Parent != null ? source.Attributes.Parent.DocObject : source;
            var targetObject = target.Attributes.Parent != null ? target.Attributes.Parent.DocObject : target;

            RemoWire remoWire = new RemoWire(messenger.username, messenger.session_id, Document, sourceObject.InstanceGuid, targetObject.InstanceGuid);
            
            messenger.SendMessage(remoWire.Serialize());
        }

        // Handle incoming messages
        private void HandleMessage(string message)
        {
            // Each message is deserialized to its concrete command type. The switch below casts it
            // with as and runs it against this window's Document.
            RemoCommand.RemoCommand remoMessage = RemoCommand.RemoCommand.Deserialize(message);

            // Messages with no username, or with this user's name, are skipped, so a user's own
            // messages are not applied again if they are received.
            if (string.IsNullOrEmpty(remoMessage.username) || remoMessage.username.Equals(messenger.username)) return;

            switch (remoMessage.command_type)
            {
                case CommandType.ObjectAdd:
                    RemoCreate remoCreate = remoMessage as RemoCreate;
                    remoCreate.Execute(Document, this);
                    break;
                case CommandType.ObjectDelete:
                    RemoDelete remoDelete = remoMessage as RemoDelete;
                    remoDelete.Execute(Document, this);
                    break;
                case CommandType.WireAddOrRemove:
                    RemoWire remoWire = remoMessage as RemoWire;
                    remoWire.Execute(Document, this);
                    break;
                case CommandType.LifeCycle:
                    RemoLifeCycle remoLifeCycle = remoMessage as RemoLifeCycle;
                    remoLifeCycle.Execute(Document, this);
                    break;
                case CommandType.ObjectMove:
                    RemoMove remoMove = remoMessage as RemoMove;
                    remoMove.Execute(Document, this);
                    break;
                case CommandType.ObjectUpdate:
                    RemoUpdateObject remoUpdateObject = remoMessage as RemoUpdateObject;
                    remoUpdateObject.Execute(Document, this);
                    break;
                case CommandType.CanvasViewport:
                    RemoCanvasView remoCanvasView = remoMessage as RemoCanvasView;
                    remoCanvasView.Execute();
                    break;
                case CommandType.RemoButton:
                    RemoParamButton remoParamButton = remoMessage as RemoParamButton;
                    remoParamButton.Execute(Document);
                    break;
                case CommandType.RemoParameter:
                    RemoParameter remoParameter = remoMessage as RemoParameter;
                    remoParameter.Execute(Document, this);
                    break;
                case CommandType.Select:
                    RemoSelect remoSelect = remoMessage as RemoSelect;
                    remoSelect.Execute();
                    break;
                case CommandType.Mouse:
                    RemoMouse remoMouse = remoMessage as RemoMouse;
                    remoMouse.Execute(this);
                    break;
                case CommandType.Information:
                    RemoInfo remoInfo = remoMessage as RemoInfo;
                    remoInfo.Execute(this);
                    break;
                // Undo messages are accepted but have no local effect here.
                case CommandType.Undo:
                    break;
            }
        }

        /// <summary>
        /// Runs on a timer thread. The cursor position is only sent once it is not 0,0, which
        /// skips the initial position. The canvas redraw is marshalled to the UI thread.
        /// </summary>
        private void MouseTimer_Tick(object sender, ElapsedEventArgs e)
        {
            if (messenger == null)
                return;

            if (MouseLocation.x != 0 || MouseLocation.y != 0)
            {
                if (messenger.IsConnected)
                {
                    string mouseMessage = MouseLocation.Serialize();
                    messenger.SendMessage(mouseMessage);

                    // Repainting runs HighlightRemoParameters, which redraws other users' cursors
                    // from OtherMice, so they are redrawn on each tick even without local
                    // activity.
                    Grasshopper.Instances.ActiveCanvas.Invoke(() =>
                    {
                        Grasshopper.Instances.ActiveCanvas.Refresh();
                    });
                }
            }
        }

        /// <summary>
        /// Starts the 10-second period during which HighlightRemoParameters draws ComponentInfo.
        /// </summary>
        public void StartComponentInfoDisplay()
        {
            componentInfoDisplayStart = DateTime.Now;
        }

        /// <summary>
        /// Only scribbles are sent: each display expiry sends the whole scribble as an update.
        /// Other object types are ignored.
        /// </summary>
        private void Component_DisplayExpired(IGH_DocumentObject sender, GH_DisplayExpiredEventArgs e)
        {
            bool isScribble = sender is GH_Scribble;

            if (isScribble)
            {
                RemoUpdateObject scribbleUpdate =
                    new RemoUpdateObject(messenger.username, messenger.session_id, Document, new[] { (GH_Scribble)sender });
                messenger.SendMessage(scribbleUpdate.Serialize());
            }
        }

        /// <summary>
        /// Only stores the rounded canvas position. The timer does the sending, so cursor traffic
        /// is at most one message per second.
        /// </summary>
        private void ActiveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            GH_Canvas c = (sender as GH_Canvas);
            GH_CanvasMouseEvent ghMouseEvent = new GH_CanvasMouseEvent(c.Viewport, e);
            MouseLocation.x = Convert.ToInt32(ghMouseEvent.CanvasLocation.X);
            MouseLocation.y = Convert.ToInt32(ghMouseEvent.CanvasLocation.Y);
        }

        /// <summary>
        /// Any switch of the canvas document ends the session, because the handlers are bound to
        /// the old document.
        /// </summary>
        private void ActiveCanvas_DocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            DisconnectFromServer();
        }

        /// <summary>
        /// Handlers are unhooked first, so nothing triggered during teardown is sent.
        /// IntentionalClose is set before the disconnect message goes out, and only a connected
        /// messenger gets that life-cycle message; its subscriptions are then dropped and the field
        /// cleared. With no messenger, the call only logs a note.
        /// </summary>
        public void DisconnectFromServer()
        {
            ManageDocumentEventSubscription(false);

            if (Document != null)
            {
                foreach (IGH_DocumentObject obj in Document.Objects)
                {
                    ManageObjectEventSubscription(false, obj);
                }
            }

            if (messenger != null)
            {
                messenger.IntentionalClose = true;

                if (messenger.IsConnected)
                {
                    RemoLifeCycle remoLifeCycle = new RemoLifeCycle(messenger.username, messenger.session_id, LifeCycle.disconnect);
                    messenger.SendMessage(remoLifeCycle.Serialize());
                }
                
                messenger.UnsubscribeAll();

                messenger = null;
            }
            else
            {
                Utilities.Log("Client is not connected or already disconnected.");
            }
            // Removes the top-bar buttons. The null check covers a disconnect that happens before
            // any connection was made.
            canvasButtonsManager?.AddInteractionButtonsToTopBar(SubscriptionType.Unsubscribe);
        }

        /// <summary>
        /// Pre-paint handler that draws three layers in canvas coordinates: a 10-unit AliceBlue
        /// outline around each subscribed object; a cursor glyph and name for each other user; and,
        /// for 10 seconds after StartComponentInfoDisplay, authorship notes under components.
        /// Failures while drawing cursors or notes are swallowed, so the canvas still paints.
        /// </summary>
        public void HighlightRemoParameters(GH_Canvas sender)
        {
            var remoColor = Color.FromArgb(150, 237, 76, 226);
            var infoColor = Color.DarkSlateGray;

            foreach (var obj in canvasButtonsManager.SubscribedObjects)
            {
                var placeRect = obj.Attributes.Bounds;
                var ownerDoc = obj.OnPingDocument();

                // An object that is no longer in any document is dropped from the set. Returning
                // at once stops the foreach from continuing over the changed collection, and skips
                // the rest of this paint.
                if (ownerDoc == null)
                {
                    canvasButtonsManager.SubscribedObjects.Remove(obj);
                    return;
                }

                // DrawFilletedRectangle turns radius 0 into 1, so the outline looks square.
                using (var pen = new Pen(Color.AliceBlue, 10)) using (var path = DrawFilletedRectangle(placeRect, 0f))
                    sender.Graphics.DrawPath(pen, path);
            }

            try
            {
                foreach (var remoMouse in OtherMice.Values)
                {
                    // The colour channels travel separately in the message; alpha comes first in
                    // FromArgb.
                    Color mouseColor = Color.FromArgb(remoMouse.a, remoMouse.r, remoMouse.g, remoMouse.b);
                    using (var pen = new Pen(mouseColor, 1f)) using (var path = DrawUserLocation(remoMouse))
                        sender.Graphics.DrawPath(pen, path);
                }
            }
            catch
            {
            }

            try
            {
                DateTime now = System.DateTime.Now;
                double secondsElapsed = (now - componentInfoDisplayStart).TotalSeconds;

                // ComponentInfo's lists are indexed in parallel. i runs over bounds, so each of
                // the other lists needs at least as many entries.
                if (secondsElapsed < 10 && ComponentInfo != null)
                {
                    for (int i = 0; i < ComponentInfo.bounds.Count; i++)
                    {
                        RectangleF componentBounds = ComponentInfo.bounds[i];
                        string defaultUser = "no one";
                        // Names are cut at the first @. A missing modifier, mover or wirer is
                        // shown as "no one".
                        string creator = ComponentInfo.creators[i].Split('@')[0];
                        string modifier = ComponentInfo.modifiers[i]?.Split('@')[0] ?? defaultUser;
                        string mover = ComponentInfo.movers[i]?.Split('@')[0] ?? defaultUser;
                        string wirer = ComponentInfo.wirers[i]?.Split('@')[0] ?? defaultUser;
                        string createdAt = ComponentInfo.creation_timestamps[i] ?? "";
                        string modifiedAt = ComponentInfo.modification_timestamps[i] ?? "";
                        string wiredAt = ComponentInfo.wired_timestamps[i] ?? "";
                        string movedAt = ComponentInfo.moved_timestamps[i] ?? "";

                        // Empty timestamps stay empty; all others become relative text through
                        // GetTimeAgo.
                        createdAt = string.IsNullOrEmpty(createdAt) ? "" : GetTimeAgo(createdAt);
                        modifiedAt = string.IsNullOrEmpty(modifiedAt) ? "" : GetTimeAgo(modifiedAt);
                        wiredAt = string.IsNullOrEmpty(wiredAt) ? "" : GetTimeAgo(wiredAt);
                        movedAt = string.IsNullOrEmpty(movedAt) ? "" : GetTimeAgo(movedAt);

                        var componentInfo = $"Made by: {creator} {createdAt}\n" +
                                            $"updated by: {modifier} {modifiedAt}\n" +
                                            $"moved by: {mover} {movedAt}\n" +
                                            $"wired by: {wirer} {wiredAt}";

                        // Entries with empty bounds are skipped, even though their text has
                        // already been built.
                        if (componentBounds == RectangleF.Empty)
                            continue;

                        using (var pen = new Pen(infoColor, 0.25f)) using (var path = DrawComponentInformation(componentBounds, componentInfo))
                            sender.Graphics.DrawPath(pen, path);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a timestamp string into relative English text measured against the current UTC
        /// time. Input that cannot be parsed returns "Invalid date".
        /// </summary>
        public static string GetTimeAgo(string isoTimestamp)  
{  
   DateTime utcNow = DateTime.UtcNow;  
   TimeZoneInfo utcZone = TimeZoneInfo.FindSystemTimeZoneById("UTC");  
   // Converting UTC into the UTC zone leaves the value as UTC now.
   DateTime currentTime = TimeZoneInfo.ConvertTimeFromUtc(utcNow, utcZone);  
  
   // Strings without an offset are read as UTC, and strings with one are converted to UTC, so both
   // sides of the subtraction are UTC.
   if (!DateTime.TryParse(isoTimestamp, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime past))  
   {  
      return "Invalid date";  
   }  
  
   TimeSpan timeDifference = currentTime - past;  
  
   // Spans under a minute are shown in seconds. At most 1 second, which includes 0 and the
   // negative span of a future timestamp, reads "1 second ago"; 45 s gives "45 seconds ago".
   if (timeDifference.TotalSeconds < 60)  
   {
       int seconds = (int)timeDifference.TotalSeconds;
       return seconds <= 1 ? "1 second ago" : $"{seconds} seconds ago";
   }  
   else if (timeDifference.TotalMinutes < 60)  
   {  
       int minutes = (int)timeDifference.TotalMinutes;
       return minutes == 1 ? "1 minute ago" : $"{minutes} minutes ago";  
   }  
   else if (timeDifference.TotalHours < 24)  
   {    
       // Whole hours plus the leftover minutes: 90 minutes gives "1 hour and 30 minutes ago", and
       // 120 gives "2 hours ago".
       int hours = (int)timeDifference.TotalHours;
       int minutes = (int)(timeDifference.TotalMinutes % 60);  
       return minutes == 0 ? $"{hours} hour{(hours == 1 ? "" : "s")} ago" : $"{hours} hour{(hours == 1 ? "" : "s")} and {minutes} minute{(minutes == 1 ? "" : "s")} ago"; 
   }  
   else if (timeDifference.TotalDays < 30 || past.AddMonths(1) > currentTime)  
   {  
       // Days are used below 30 days, or while less than one calendar month has passed. For
       // example, 30 days inside a 31-day month still gives "30 days ago".
       int days = (int)timeDifference.TotalDays;
       return days == 1 ? "1 day ago" : $"{days} days ago";  
   }  
   else  
   {  
       // Counts calendar months, minus one if today's day of the month is earlier than the past
       // one. A past day 15 and a current day 10 two months later give 1 month, plus the days
       // since past plus one month.
       int totalMonths = (currentTime.Year - past.Year) * 12 + currentTime.Month - past.Month;  
       if (currentTime.Day < past.Day)  
       {  
          totalMonths--;  
       }  
     
       if (totalMonths < 12)  
       {
           DateTime pastMonth = past.AddMonths(totalMonths);  
           int days = (currentTime - pastMonth).Days;  
           return days == 0 ? $"{totalMonths} month{(totalMonths == 1 ? "" : "s")} ago" : $"{totalMonths} month{(totalMonths == 1 ? "" : "s")} and {days} day{(days == 1 ? "" : "s")} ago";  
       }  
       else  
       {  
           // For example, 26 months gives "2 years and 2 months ago", and 24 gives "2 years ago".
           int years = totalMonths / 12;  
           int months = totalMonths % 12;
           return months == 0 ? $"{years} year{(years == 1 ? "" : "s")} ago" : $"{years} year{(years == 1 ? "" : "s")} and {months} month{(months == 1 ? "" : "s")} ago"; 
       }  
   }  
} 

        /// <summary>
        /// Builds a closed rounded rectangle from four corner arcs, clockwise from the top-left,
        /// with sweep angles in degrees. A radius of zero or less becomes 1.
        /// </summary>
        private GraphicsPath DrawFilletedRectangle(RectangleF rectangle, float radius)
        {
            if (radius <= 0.0F) radius = 1f;

            var path = new GraphicsPath();
            path.AddArc(rectangle.X, rectangle.Y, radius * 2, radius * 2, 180, 90);
            path.AddArc(rectangle.Right - radius * 2, rectangle.Y, radius * 2, radius * 2, 270, 90);
            path.AddArc(rectangle.Right - radius * 2, rectangle.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(rectangle.X, rectangle.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();

            return path;
        }

        /// <summary>
        /// Builds the note text as a path below the component, plus an L-shaped bracket along the
        /// text's left and top. For bounds at (100,200), 80 wide and 40 high, the text starts at
        /// (102,252), and the bracket runs from (100,305) up to (100,249) and then right to
        /// (180,249).
        /// </summary>
        private GraphicsPath DrawComponentInformation(RectangleF rectangle, string info)
        {
            int yOffset = 5;
            int sizeOffset = 50;
            int tinyOffset = 2;

            var infoPath = new GraphicsPath();
            float fontSize = 10f;


            PointF valuePoint = new PointF(rectangle.Location.X + tinyOffset,
                rectangle.Location.Y + rectangle.Height + yOffset * 2 + tinyOffset);
            PointF connectorPoint3 = new PointF(valuePoint.X - tinyOffset, valuePoint.Y + yOffset + sizeOffset - tinyOffset);
            PointF connectorPoint2 = new PointF(valuePoint.X - tinyOffset, valuePoint.Y + yOffset - 6 - tinyOffset);
            PointF connectorPoint1 = new PointF(valuePoint.X + rectangle.Width - tinyOffset, valuePoint.Y + yOffset - 6 - tinyOffset);

            infoPath.AddLines(new[]
                {
                    connectorPoint3,
                    connectorPoint2,
                    connectorPoint1
                }
            );

            using var fontFamily = new FontFamily("Arial");
            using StringFormat format = new StringFormat(StringFormatFlags.NoClip);
            // The text is added as glyph outlines at an em size of 12 canvas units, so the
            // caller's DrawPath strokes the glyph edges instead of filling them.
            infoPath.AddString(info, fontFamily, 0, fontSize * 1.2f, valuePoint, format);

            return infoPath;
        }

        /// <summary>
        /// Builds a four-point arrow near the cursor plus the outline of the username. For a cursor
        /// at (0,0), the shifted anchor is (7.7,7.7), and the arrow points are (-3.3,2.2),
        /// (14.3,7.7), (5.5,10.45) and (2.2,18.7).
        /// </summary>
        private GraphicsPath DrawUserLocation(RemoMouse remoMouse)
        {
            GraphicsPath mousePath = new GraphicsPath();
            float size = 11f;
            float x = remoMouse.x + size * 0.7f; // move it a tad to compensate for mouse cursor location
            float y = remoMouse.y + size * 0.7f;
            PointF name = new PointF(x - size * 0.15f, y + size * 0.15f);
            PointF outerLeft = new PointF(x - size, y - size * 0.5f);
            PointF right = new PointF(x + size * 0.6f, y);
            PointF innerBottom = new PointF(x - size * 0.2f, y + size * 0.25f);
            PointF outerBottom = new PointF(x - size * 0.5f, y + size);
            mousePath.StartFigure();
            mousePath.AddPolygon(new[] { outerLeft, right, innerBottom, outerBottom });

            using var fontFamily = new FontFamily("Arial");
            using StringFormat format = new StringFormat(StringFormatFlags.NoClip);
            // Shows only the part of the username before the first @.
            string username = remoMouse.username.Split('@')[0];
            mousePath.AddString(username, fontFamily, 0, size * 1.2f, name, format);
            mousePath.CloseFigure();
            return mousePath;
        }

        /// <summary>
        /// Reopens the connection controls without disconnecting, the same steps as
        /// DisconnectButton_Click minus the teardown.
        /// </summary>
        internal void UnlockOnAbort()
        {
            ServerAddressComboBox.Enabled = true;
            SessionIdTextBox.Enabled = true;
            ConnectButton.Enabled = true;
            DisconnectButton.Enabled = false;
            UpdateServerAddressUiState();
        }
    }
}
