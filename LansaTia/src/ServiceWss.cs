/*
 * Opens a websocket-sharp client to the service on the configured local port, attaches every
 * handler first and then connects synchronously. Outgoing messages are serialized to JSON and
 * logged before they go out. Connect must run before Send, SendText or Close, since all three use
 * the socket it creates. IsDisconnected is set when the socket closes, when Close is called, and
 * when the socket is not open after Connect.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using Serilog;

namespace LansaTia
{
    /// <summary>
    /// WebSocket link to the integration service at ws://localhost:port. Authorization is asked
    /// for as soon as the socket opens; everything the service sends is logged and parsed.
    /// </summary>
    public class ServiceWss : Service
    {
        private WebSocket socket;

        public ServiceWss(PortSettings settings) : base(settings)
        {
        }

        public override void Connect()
        {
            socket = new WebSocket(string.Format("ws://localhost:{0}", Settings.Port));
            // The handlers are attached before socket.Connect(), so the open event and the first
            // messages reach them.
            socket.OnOpen += (sender, e) =>
            {
                Log.Information("connected to service on port {0}", Settings.Port);
                Send(new RequestAuthorize());
            };
            socket.OnMessage += (sender, e) =>
            {
                LogMessage(e.Data, true);
                // A message that fails to parse is only logged, and the next one is handled as
                // usual.
                try { ParseMessage(e.Data); }
                catch (Exception ex) { Log.Error("couldn't parse message, exception: {0}", ex.Message); }
            };
            socket.OnError += (sender, e) => Log.Error("service connection error: {0}", e.Message);
            socket.OnClose += (sender, e) =>
            {
                Log.Information("service connection closed ({0})", e.Code);
                IsDisconnected = true;
            };
            socket.Connect();
            // A failed attempt is caught by checking the state after Connect. The service is then
            // marked as gone, and the caller gets an exception naming the address it tried.
            if (socket.ReadyState != WebSocketState.Open)
            {
                IsDisconnected = true;
                throw new Exception(string.Format("no service at ws://localhost:{0}", Settings.Port));
            }
        }

        public override void Close()
        {
            // IsDisconnected is set here as well as in OnClose, so it holds as soon as Close
            // returns.
            socket.Close();
            IsDisconnected = true;
        }

        public override void Send(Message message)
        {
            // Going through SendText means typed messages and raw text are logged the same way.
            SendText(JsonConvert.SerializeObject(message));
        }

        public override void SendText(string text)
        {
            LogMessage(text, false);
            socket.Send(text);
        }
    }
}
