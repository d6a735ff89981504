/*
 * Runs a TCP server for a phone app on a background thread and takes one client at a time. Each
 * received line is parsed as JSON and updates only the readings it contains. Setting Slope stores
 * the value and writes it back as a JSON line while a client is attached. When the client leaves,
 * the writer is dropped, the readings are zeroed and ConnectedChange is raised. ConnectedChange is
 * also raised when a client arrives. Init must run first to open the listener and start the accept
 * loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using Newtonsoft.Json;

namespace SimpleANT
{
    /// <summary>
    /// 手机APP：TCP服务，一次一个客户端。客户端每行发一个JSON
    /// {"Devices":[21],"Speed":20,"Cadence":80,"Power":150,"Heart":120}（缺的字段不变），
    /// 服务端每次设置坡度回一行 {"Slope":0.03}。客户端断开时数据清零。
    /// </summary>
    public class AppDevice
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AppDevice));

        /// <summary>
        /// 监听地址和端口
        /// </summary>
        public static string Host = "127.0.0.1";
        /// <summary>
        /// Host and Port are read only when Init builds the listener, so changing them later does
        /// not move a running server.
        /// </summary>
        public static int Port = 8722;

        private TcpListener _listener;
        /// <summary>
        /// The writer is set only while a client is attached. The Slope setter reads it from other
        /// threads and locks on it.
        /// </summary>
        private StreamWriter _writer;
        private double _slope;

        /// <summary>
        /// Only Init sets this, and nothing resets it to false.
        /// </summary>
        public bool IsConnect { get; private set; } //服务已启动

        public bool HasClient { get; private set; } //有APP连接

        public List<int> Devices { get; private set; } //APP的设备类型

        public double Speed { get; private set; }
        public double Cadence { get; private set; }
        public double Power { get; private set; }
        public double Heart { get; private set; }

        public event EventHandler ConnectedChange;

        public AppDevice()
        {
            Devices = new List<int>();
        }

        /// <summary>
        /// 坡度，有客户端时发给APP
        /// </summary>
        public double Slope
        {
            get { return _slope; }
            set
            {
                _slope = value;
                // The writer is copied to a local because the accept thread may set _writer to
                // null between the check and the write. The lock keeps two Slope writes from
                // interleaving, and each write produces a line such as {"Slope":0.03}.
                var writer = _writer;
                if (writer == null) return;
                try
                {
                    lock (writer) writer.WriteLine(JsonConvert.SerializeObject(new { Slope = value }));
                }
                catch (Exception ex)
                {
                    // If the write fails, the new slope is still kept in _slope and only the send
                    // is lost.
                    log.Debug("APP 发送坡度失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// 启动服务，端口被占用时IsConnect为false
        /// </summary>
        public void Init()
        {
            try
            {
                // IPAddress.Parse throws FormatException for a Host that is not an IP address
                // literal. This catch does not handle that exception, so it reaches the caller of
                // Init.
                _listener = new TcpListener(IPAddress.Parse(Host), Port);
                _listener.Start();
                IsConnect = true;
            }
            catch (SocketException ex)
            {
                log.Error("APP 服务启动失败[" + Host + ":" + Port + "]", ex);
                return;
            }
            // The thread is a background thread, so it does not keep the process alive.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                // This blocks until a client connects. The next client is accepted only after the
                // read loop below ends.
                var client = _listener.AcceptTcpClient();
                var stream = client.GetStream();
                // AutoFlush sends each WriteLine to the app at once instead of holding it in the
                // buffer.
                _writer = new StreamWriter(stream) { AutoFlush = true };
                HasClient = true;
                OnConnectedChange();
                try
                {
                    // ReadLine returns null when the client closes the connection, and a reset
                    // connection throws IOException. Either one ends the session.
                    var reader = new StreamReader(stream);
                    string line;
                    while ((line = reader.ReadLine()) != null) Read(line);
                }
                catch (IOException) { }
                // _writer is cleared before the socket closes, so Slope stops writing to a dead
                // stream.
                _writer = null;
                client.Close();
                // The list is replaced rather than cleared, so a list handed out earlier keeps its
                // contents.
                Devices = new List<int>();
                Speed = Cadence = Power = Heart = 0;
                HasClient = false;
                OnConnectedChange();
            }
        }

        private void Read(string line)
        {
            AppData data;
            try
            {
                data = JsonConvert.DeserializeObject<AppData>(line);
            }
            catch (JsonException ex)
            {
                log.Debug("APP 数据无法解析：" + line + " " + ex.Message);
                return;
            }
            // A line that parses to null, such as the literal null, changes nothing.
            if (data == null) return;
            // Devices is replaced whole when present. A line such as {"Power":200} leaves Devices,
            // Speed, Cadence and Heart as they were.
            if (data.Devices != null) Devices = data.Devices;
            // A field missing from the line is null and keeps the previous value, while an
            // explicit {"Speed":0} sets Speed to 0.
            Speed = data.Speed ?? Speed;
            Cadence = data.Cadence ?? Cadence;
            Power = data.Power ?? Power;
            Heart = data.Heart ?? Heart;
        }

        private void OnConnectedChange()
        {
            // This runs on the accept thread, so handlers run there too.
            if (ConnectedChange != null) ConnectedChange(this, EventArgs.Empty);
        }

        /// <summary>
        /// Json.NET fills these public fields by name. The nullable doubles let Read tell a missing
        /// field apart from a zero.
        /// </summary>
        private class AppData
        {
            public List<int> Devices;
            public double? Speed, Cadence, Power, Heart;
        }
    }
}
