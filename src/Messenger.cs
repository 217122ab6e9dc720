/*
 * Wraps a WebSocketSharp client that connects as soon as it is constructed, sends a lifecycle
 * message on each open, passes incoming text to one saved callback, and rebuilds the socket after
 * any close not requested through Close. The constructor binds a queueing callback before the
 * blocking Connect, so replies that arrive before the caller's own StartReceiving are replayed to
 * it later. OnClose schedules ReconnectWebSocket after half a second. That method runs at most one
 * retry loop at a time, and each attempt calls CleanAndReconnectClient to detach the old socket,
 * close it, build a new one through CreateWebSocket and rebind the saved callback. IsConnected is
 * written from socket events and retry threads, and SendMessage sends only while it is true.
 */
using Grasshopper.Kernel;
using System;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp;
using System.Net.Security;
using RemoSharpRhino.RemoCommand;
using RemoSharpRhino.UI;

namespace RemoSharpRhino
{
    public class Messenger
    {
        /// <summary>
        /// Replaced with a new instance on each reconnect, so every handler must be attached again
        /// to each new socket.
        /// </summary>
        private WebSocket _webSocket;
        /// <summary>
        /// The delegate currently attached to OnMessage, kept so that StartReceiving and
        /// StopReceiving detach exactly this one.
        /// </summary>
        private EventHandler<MessageEventArgs> _onMessageHandler;
        /// <summary>
        /// StopReceiving does not clear this, so CleanAndReconnectClient can bind it to the
        /// replacement socket.
        /// </summary>
        private Action<string> _messageCallback;
        /// <summary>
        /// Holds messages received before the caller's own StartReceiving; the next StartReceiving
        /// call drains them in arrival order.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _earlyMessages = new();

        public string username;
        internal string password;
        public string session_id;
        /// <summary>
        /// Set true on open and after a live reconnect, and false on close or a failed connect;
        /// IsReallyConnected also checks the socket itself.
        /// </summary>
        public bool IsConnected;
        /// <summary>
        /// True only until the first OnOpen, which then announces handshake instead of reconnect.
        /// </summary>
        private bool intentionalConnection;
        private readonly string url;
        public GH_Document GHDocument { get; private set; }
        public bool IntentionalClose { get; set; }

        /// <summary>
        /// In WebSocketSharp, reading IsAlive sends a ping, so each read of this property does
        /// network work.
        /// </summary>
        public bool IsReallyConnected => _webSocket != null && _webSocket.IsAlive && IsConnected;

        public RemoSharpWindow Parent { get; set; }

        public Messenger(string url, string username, string password, string session_id, bool intentionalConnection, GH_Document ghDocument, RemoSharpWindow parent)
        {
            this.url = url;
            this.username = username;
            this.password = password;
            this.session_id = session_id;
            GHDocument = ghDocument;
            Parent = parent;

            IntentionalClose = false;
            _webSocket = new WebSocket(url);

            this.intentionalConnection = intentionalConnection;

            // Any URL containing "wss" gets TLS 1.2 only, and a server certificate is accepted
            // only when there are no policy errors.
            if (url.Contains("wss"))
            {
                _webSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                _webSocket.SslConfiguration.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
            }

            _webSocket.OnOpen += WebSocket_OnOpen;
            _webSocket.OnClose += WebSocket_OnClose;
            _webSocket.OnError += WebSocket_OnError;

            // Connect blocks, and OnOpen may send the lifecycle message before the constructor
            // returns, so answers that arrive before the caller's StartReceiving are queued for it.
            StartReceiving(_earlyMessages.Enqueue);
            _webSocket.Connect();
        }

        private void WebSocket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            Utilities.Log("Connection error: " + e.Message);
        }

        private void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            IsConnected = false;
            Utilities.Log("Connection closed. Reason: " + e.Reason);

            // Close() sets IntentionalClose first, so only closes it did not request reach this
            // branch; the delay runs on a pool thread and does not block the event thread.
            if (!IntentionalClose)
            {
                Utilities.Log("Attempting to reconnect...");
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                    ReconnectWebSocket();
                });
            }
        }

        private void WebSocket_OnOpen(object sender, EventArgs e)
        {
            IsConnected = true;
            // The first open announces handshake; every open after that announces reconnect, because
            // the flag is cleared below.
            LifeCycle actionType = intentionalConnection ? LifeCycle.handshake : LifeCycle.reconnect;
            var initialMessage = new RemoLifeCycle(username, session_id, actionType);
            SendMessage(initialMessage.Serialize());
            intentionalConnection = false;
        }

        /// <summary>
        /// Makes overlapping closes start only one retry loop; later callers return at once while a
        /// loop is running.
        /// </summary>
        private bool isReconnecting = false;
        private readonly object reconnectLock = new();

        private void ReconnectWebSocket()
        {
            lock (reconnectLock)
            {
                if (isReconnecting) return;
                isReconnecting = true;
            }

            Task.Run(() =>
            {
                int retryCount = 0;

                // Makes up to 10 attempts and waits 1000 ms times the attempt number after each
                // one that fails, so a full failing run waits 1+2+...+10 = 55 s plus connect time.
                // It also stops early once a new socket's OnOpen sets IsConnected.
                while (!IsConnected && retryCount < 10)
                {
                    retryCount++;
                    try
                    {
                        Utilities.Log($"Reconnect attempt {retryCount}...");
                        CleanAndReconnectClient();

                        if (_webSocket.IsAlive)
                        {
                            IsConnected = true;
                            Utilities.Log("Reconnection successful.");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.Log($"Reconnect failed on attempt {retryCount}: {ex.Message}");
                    }

                    Task.Delay(1000 * retryCount).Wait();
                }

                lock (reconnectLock)
                {
                    isReconnecting = false;
                }
            });
        }

        /// <summary>
        /// Handlers are removed before Close, so this close never triggers the reconnect path; the
        /// socket object itself is kept.
        /// </summary>
        public void UnsubscribeAll()
        {
            try
            {
                if (_webSocket != null)
                {
                    _webSocket.OnOpen -= WebSocket_OnOpen;
                    _webSocket.OnClose -= WebSocket_OnClose;
                    _webSocket.OnError -= WebSocket_OnError;
                    StopReceiving();

                    if (_webSocket.IsAlive)
                        _webSocket.Close();
                }
            }
            catch (Exception ex)
            {
                Utilities.Log("Error during unsubscribe: " + ex.Message);
            }
        }

        /// <summary>
        /// The old socket's own handlers are detached first, so closing it does not schedule yet
        /// another reconnect from OnClose.
        /// </summary>
        public void CleanAndReconnectClient()
        {
            using var closeDone = new ManualResetEvent(false);
            EventHandler<CloseEventArgs> onCloseDone = (s, e) => closeDone.Set();

            try
            {
                if (_webSocket != null)
                {
                    _webSocket.OnOpen -= WebSocket_OnOpen;
                    _webSocket.OnClose -= WebSocket_OnClose;
                    _webSocket.OnError -= WebSocket_OnError;
                    StopReceiving();

                    // A private close handler only signals the wait below; it is detached
                    // again before the wait handle is released.
                    _webSocket.OnClose += onCloseDone;

                    if (_webSocket.IsAlive)
                    {
                        _webSocket.Close();
                        // Waits at most 5 s for the close event; on timeout it only logs and goes
                        // on to build a new socket anyway.
                        bool closed = closeDone.WaitOne(5000);
                        if (!closed)
                            Utilities.Log("Warning: Connection did not close cleanly within timeout.");
                    }
                    _webSocket.OnClose -= onCloseDone;

                    _webSocket = null;
                }
            }
            catch (Exception ex)
            {
                Utilities.Log("Error during cleanup: " + ex.Message);
            }

            // Runs even when cleanup threw, so the instance always ends up with a fresh socket
            // that has the standard handlers attached.
            _webSocket = CreateWebSocket();
            // Rebinds the saved callback to the new socket; without this, incoming messages would
            // stop after a reconnect. Bound before Connect, so a message that arrives right after
            // the open is not dropped.
            if (_messageCallback != null)
                StartReceiving(_messageCallback);
            try
            {
                // Connect blocks. Because the first open cleared intentionalConnection, the new
                // socket's OnOpen sends a reconnect lifecycle message.
                _webSocket.Connect();
                IsConnected = _webSocket.IsAlive;
            }
            catch (Exception ex)
            {
                IsConnected = false;
                Utilities.Log("Connection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Repeats the constructor's TLS and event setup for replacement sockets; message handling
        /// is bound separately through StartReceiving.
        /// </summary>
        private WebSocket CreateWebSocket()
        {
            var newSocket = new WebSocket(url);

            if (url.Contains("wss"))
            {
                newSocket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                newSocket.SslConfiguration.ServerCertificateValidationCallback = (sender, cert, chain, errors) => errors == SslPolicyErrors.None;
            }

            newSocket.OnOpen += WebSocket_OnOpen;
            newSocket.OnClose += WebSocket_OnClose;
            newSocket.OnError += WebSocket_OnError;

            return newSocket;
        }

        /// <summary>
        /// While disconnected, messages are logged and dropped, not queued for later.
        /// </summary>
        public void SendMessage(string message)
        {
            if (IsConnected)
            {
                _webSocket.Send(message);
            }
            else
            {
                Utilities.Log("Client is not connected.");
            }
        }

        /// <summary>
        /// Detaches any earlier handler, so only one subscription exists. The handler reads
        /// _messageCallback when it fires and so always forwards to the latest callback.
        /// </summary>
        public void StartReceiving(Action<string> onMessageReceived)
        {
            _messageCallback = onMessageReceived;
            if (_onMessageHandler != null)
                _webSocket.OnMessage -= _onMessageHandler;

            _onMessageHandler = (sender, e) =>
            {
                _messageCallback?.Invoke(e.Data);
            };

            _webSocket.OnMessage += _onMessageHandler;
            // In the constructor's own call this queue is empty, so nothing is replayed into
            // itself.
            while (_earlyMessages.TryDequeue(out var early))
                onMessageReceived(early);
        }

        /// <summary>
        /// Keeps _messageCallback, so a later reconnect can bind it again.
        /// </summary>
        public void StopReceiving()
        {
            if (_onMessageHandler != null)
            {
                _webSocket.OnMessage -= _onMessageHandler;
                _onMessageHandler = null;
            }
        }

        /// <summary>
        /// The flag is set before closing, so the resulting OnClose does not reconnect.
        /// </summary>
        public void Close()
        {
            IntentionalClose = true;
            _webSocket?.Close();
        }
    }
}
