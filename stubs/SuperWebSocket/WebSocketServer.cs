// Stand-in for the SuperWebSocket package (not served here): only the members Program uses.
// The WebSocket protocol itself is handed on to the served package WebSocketSharp-netstandard.
using System;
using System.Collections.Generic;
using System.Linq;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperSocket.SocketBase.Config
{
    public class ServerConfig
    {
        public string Name { get; set; }
        public string ServerTypeName { get; set; }
        public int IdleSessionTimeOut { get; set; }
        public int Port { get; set; }
        public int MaxConnectionNumber { get; set; }
    }
}

namespace SuperSocket.SocketBase
{
    public enum CloseReason
    {
        ClientClosing
    }
}

namespace SuperWebSocket
{
    /// <summary>One browser connection; clients connect at ws://HOST:PORT/.</summary>
    public class WebSocketSession : WebSocketBehavior
    {
        internal WebSocketServer Server;

        public string SessionID { get { return ID; } }

        public new void Send(string message)
        {
            base.Send(message);
        }

        protected override void OnOpen()
        {
            Server.Opened(this);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            Server.Received(this, e.Data);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            Server.Closed(this);
        }
    }

    public class WebSocketServer
    {
        private WebSocketSharp.Server.WebSocketServer server;

        public event Action<WebSocketSession> NewSessionConnected;
        public event Action<WebSocketSession, string> NewMessageReceived;
        public event Action<WebSocketSession, CloseReason> SessionClosed;

        internal void Opened(WebSocketSession session)
        {
            NewSessionConnected?.Invoke(session);
        }

        internal void Received(WebSocketSession session, string message)
        {
            NewMessageReceived?.Invoke(session, message);
        }

        internal void Closed(WebSocketSession session)
        {
            // This stub reports every close as ClientClosing, while SuperWebSocket passes the
            // actual reason, such as a timeout or a server-side close.
            SessionClosed?.Invoke(session, CloseReason.ClientClosing);
        }

        public bool Setup(ServerConfig config)
        {
            // Only Port is used here, while SuperWebSocket also applies the idle session timeout
            // and the connection limit from the config.
            server = new WebSocketSharp.Server.WebSocketServer(config.Port);
            server.AddWebSocketService<WebSocketSession>("/", () => new WebSocketSession { Server = this });
            return true;
        }

        public bool Start()
        {
            server.Start();
            return server.IsListening;
        }

        public IEnumerable<WebSocketSession> GetAllSessions()
        {
            return server.WebSocketServices["/"].Sessions.Sessions.Cast<WebSocketSession>();
        }
    }
}
