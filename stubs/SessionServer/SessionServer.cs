// Stand-in for the sync service: the sign-in endpoint and the session server that plug-in clients connect to.
//
// One HttpServer (default port 18580) serves both:
//   POST /api/authenticate-and-get-features/  {"email","password"} -> 200 {"plan_name":"Free"} or 401 {"detail"}
//   ws://localhost:PORT/                       the plug-in's JSON commands, grouped into sessions by session_id
//
// Usage: SessionServer.exe [--port N] email:password [email:password ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Stubs
{
    /// <summary>
    /// Answers sign-in posts by checking them against the email:password pairs given on the command
    /// line, and relays the plug-in's WebSocket JSON commands among clients that share a
    /// session_id, all on one loopback HttpServer. A client joins a session through a handshake or
    /// reconnect life-cycle message, or implicitly with its first other message, and the handshake
    /// reply sets is_fresh when the session has nothing stored yet. Messages of the object command
    /// types are added to the session's store, which a Sync request replays to the client that
    /// asks. Any message the server does not answer itself goes to every other client in the
    /// session. Track records each object's creator, modifier, mover and wirer with UTC timestamps
    /// for Information replies, and a single lock guards the session table.
    /// </summary>
    public class SessionServer
    {
        // Command type numbers used by the plug-in.
        const int WireAddOrRemove = 1, ObjectAdd = 3, ObjectDelete = 4, ObjectMove = 6, ObjectUpdate = 7,
                  LifeCycle = 8, Information = 14, RemoParameter = 11;
        static readonly int[] ObjectCommands = { 1, 3, 4, 5, 6, 7, 11, 12 };
        // Life cycle numbers.
        const int Handshake = 1, Disconnect = 3, Sync = 4, Reconnect = 5;

        class ObjectInfo { public string Creator, Modifier, Mover, Wirer, Created, Modified, Moved, Wired; }

        class Session
        {
            public readonly List<Client> Clients = new List<Client>();
            public readonly List<string> Stored = new List<string>();
            public readonly Dictionary<string, ObjectInfo> Objects = new Dictionary<string, ObjectInfo>();
        }

        // One per WebSocket connection.
        class Client : WebSocketBehavior
        {
            public SessionServer Server;
            public string SessionId;
            public void SendText(string text) { try { Send(text); } catch (Exception ex) { Console.WriteLine("send failed: " + ex.Message); } }
            protected override void OnMessage(MessageEventArgs e) { if (e.IsText) Server.Handle(this, e.Data); }
            protected override void OnClose(CloseEventArgs e) { Server.Leave(this); }
        }

        readonly int port;
        readonly IDictionary<string, string> accounts;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly object gate = new object();
        HttpServer http;

        public SessionServer(int port, IDictionary<string, string> accounts)
        {
            this.port = port;
            this.accounts = accounts;
        }

        public void Start()
        {
            http = new HttpServer(IPAddress.Loopback, port);
            // websocket-sharp logs a multi-line "Fatal" stack trace whenever a client drops without closing; keep one line.
            http.Log.Output = (data, file) => Console.WriteLine("websocket-sharp: " + data.Message.Split('\n')[0]);
            http.OnPost += OnPost;
            http.OnGet += (s, e) => Reply(e.Response, 404, new { detail = "Not found: " + e.Request.Url.AbsolutePath });
            http.AddWebSocketService<Client>("/", c => c.Server = this);
            http.Start();
        }

        public void Stop()
        {
            http?.Stop();
            http = null;
            lock (gate)
            {
                foreach (var client in sessions.Values.SelectMany(session => session.Clients)) client.SessionId = null;
                sessions.Clear();
            }
        }

        // ---- sign-in ----

        void OnPost(object sender, HttpRequestEventArgs e)
        {
            if (e.Request.Url.AbsolutePath.TrimEnd('/') != "/api/authenticate-and-get-features")
            {
                Reply(e.Response, 404, new { detail = "Not found: " + e.Request.Url.AbsolutePath });
                return;
            }
            string body = new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JObject json = null;
            try { json = JObject.Parse(body); } catch (JsonException) { }
            string email = json?["email"]?.ToString(), password = json?["password"]?.ToString();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                Reply(e.Response, 401, new { detail = "Email and password are required." });
            else if (!accounts.TryGetValue(email, out var known))
                Reply(e.Response, 401, new { detail = "No account for this email." });
            else if (known != password)
                Reply(e.Response, 401, new { detail = "Wrong password." });
            else
                Reply(e.Response, 200, new { plan_name = "Free" }); // billing always answers unpaid
        }

        static void Reply(WebSocketSharp.Net.HttpListenerResponse response, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }

        // ---- sessions ----

        void Handle(Client client, string text)
        {
            JObject cmd; int type, lifeCycle; string sid, user;
            try
            {
                cmd = JObject.Parse(text);
                type = (int?)cmd["command_type"] ?? 0;
                lifeCycle = (int?)cmd["life_cycle"] ?? 0;
                sid = cmd["session_id"]?.ToString() ?? "";
                user = cmd["username"]?.ToString();
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException)
            {
                Console.WriteLine("ignored a message that is not a command: " + text);
                return;
            }

            lock (gate)
            {
                if (type == LifeCycle && (lifeCycle == Handshake || lifeCycle == Reconnect))
                {
                    Join(client, sid);
                    if (lifeCycle == Handshake)
                        client.SendText(LifeCycleMessage(sid, Handshake, sessions[sid].Stored.Count == 0));
                    return;
                }
                if (client.SessionId == null) Join(client, sid); // sent before joining: join implicitly
                var session = sessions[client.SessionId];

                if (type == LifeCycle && lifeCycle == Sync)
                {
                    foreach (var stored in session.Stored) client.SendText(stored);
                    return;
                }
                if (type == LifeCycle && lifeCycle == Disconnect)
                {
                    client.SendText(LifeCycleMessage(client.SessionId, Disconnect, false));
                    LeaveLocked(client);
                    return;
                }
                if (type == Information)
                {
                    client.SendText(InformationMessage(client.SessionId, session));
                    return;
                }

                Track(session, cmd, type, user);
                if (ObjectCommands.Contains(type)) session.Stored.Add(text);
                foreach (var other in session.Clients)
                    if (other != client) other.SendText(text);
            }
        }

        // Keeps who created / modified / moved / wired each object, for Information answers.
        void Track(Session session, JObject cmd, int type, string user)
        {
            var guids = (cmd["object_guids"] as JArray)?.Select(g => g.ToString()).ToList() ?? new List<string>();
            if (cmd["objectGuid"] != null) guids.Add(cmd["objectGuid"].ToString());
            string now = DateTime.UtcNow.ToString("o");
            foreach (var guid in guids)
            {
                if (type == ObjectDelete) { session.Objects.Remove(guid); continue; }
                if (!session.Objects.TryGetValue(guid, out var info)) info = new ObjectInfo();
                switch (type)
                {
                    case ObjectAdd: info.Creator = user; info.Created = now; break;
                    case ObjectUpdate:
                    case RemoParameter: info.Modifier = user; info.Modified = now; break;
                    case ObjectMove: info.Mover = user; info.Moved = now; break;
                    case WireAddOrRemove: info.Wirer = user; info.Wired = now; break;
                    default: continue; // other commands don't change the info
                }
                session.Objects[guid] = info;
            }
        }

        static string LifeCycleMessage(string sid, int lifeCycle, bool isFresh) => JsonConvert.SerializeObject(new
        {
            command_type = LifeCycle, username = "server", session_id = sid, life_cycle = lifeCycle, is_fresh = isFresh
        });

        static string InformationMessage(string sid, Session session)
        {
            var objects = session.Objects.ToList();
            return JsonConvert.SerializeObject(new
            {
                command_type = Information, username = "server", session_id = sid,
                guids = objects.Select(o => o.Key),
                bounds = new object[0],
                creators = objects.Select(o => o.Value.Creator),
                modifiers = objects.Select(o => o.Value.Modifier),
                movers = objects.Select(o => o.Value.Mover),
                wirers = objects.Select(o => o.Value.Wirer),
                creation_timestamps = objects.Select(o => o.Value.Created),
                modification_timestamps = objects.Select(o => o.Value.Modified),
                moved_timestamps = objects.Select(o => o.Value.Moved),
                wired_timestamps = objects.Select(o => o.Value.Wired),
            });
        }

        void Join(Client client, string sid)
        {
            if (client.SessionId == sid) return;
            LeaveLocked(client);
            if (!sessions.TryGetValue(sid, out var session)) sessions[sid] = session = new Session();
            session.Clients.Add(client);
            client.SessionId = sid;
            Console.WriteLine($"client {client.ID} joined session '{sid}' ({session.Clients.Count} connected)");
        }

        void Leave(Client client) { lock (gate) LeaveLocked(client); }

        void LeaveLocked(Client client)
        {
            if (client.SessionId == null) return;
            if (sessions.TryGetValue(client.SessionId, out var session)) session.Clients.Remove(client);
            Console.WriteLine($"client {client.ID} left session '{client.SessionId}'");
            client.SessionId = null;
        }

        // ---- command line ----

        static int Main(string[] args)
        {
            int port = 18580;
            var accounts = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) { port = int.Parse(args[++i]); continue; }
                int colon = args[i].IndexOf(':');
                if (colon <= 0) { Console.Error.WriteLine("Usage: SessionServer.exe [--port N] email:password [email:password ...]"); return 2; }
                accounts[args[i].Substring(0, colon)] = args[i].Substring(colon + 1);
            }

            var server = new SessionServer(port, accounts);
            try { server.Start(); }
            catch (InvalidOperationException ex) { Console.Error.WriteLine($"Cannot listen on port {port}: {ex.InnerException?.Message ?? ex.Message}"); return 1; }
            Console.WriteLine($"Session server listening on http://localhost:{port}/ (ws://localhost:{port})");

            // Stop on Ctrl+C or a "quit" line; an empty or closed stdin (e.g. /dev/null) keeps it running.
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim() == "quit") { done.Set(); return; }
            }) { IsBackground = true }.Start();
            done.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
