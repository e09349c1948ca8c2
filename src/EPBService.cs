/*
 * Windows service that accepts TCP connections for card requests. The constructor configures
 * log4net and prepares a one-shot, one-second timer. OnStart only logs the buffer setting and
 * starts that timer, so the blocking accept loop in StartListening runs on a timer thread and does
 * not hold up service start. StartListening binds to port 8001 and loops forever, posting one
 * BeginAccept at a time and waiting on Globals.AllDone until a SocketListener callback sets it. A
 * socket error ends the loop and restarts the timer, which retries the bind a second later.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using log4net;

namespace TcpIpManager
{
    public class EPBService : ServiceBase
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof(EPBService));
        private IContainer components = null;
        private System.Windows.Forms.Timer SocketListenerTimer;
        /// <summary>
        /// The listening port is fixed in code, while the address can come from config.
        /// </summary>
        private readonly int _port = 8001;
        private readonly Timer _socketListenerTimer = new Timer();

        public EPBService()
        {
            InitializeComponent();
            log4net.Config.XmlConfigurator.Configure();
            logger.InfoFormat("Dorveren TCP/IP Manager, version {0}, Build date: {1}", Assembly.GetExecutingAssembly().GetName().Version, ApplicationInfo.GetBuildDateTime(Assembly.GetExecutingAssembly()));
            // AutoReset false gives one Elapsed per Start; only OnStart and the SocketException
            // path in StartListening start it again.
            _socketListenerTimer.AutoReset = false;
            _socketListenerTimer.Interval = 1000d;
            _socketListenerTimer.Elapsed += _socketListenerTimer_Elapsed;
        }

        void _socketListenerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StartListening();
        }

        protected override void OnStart(string[] args)
        {
            logger.Info("Service started.");
            // This value is used only for logging; AcceptCallback reads the setting again when it
            // sizes each connection's buffer. A missing setting converts to 0, and a value above
            // 32767 makes ToInt16 throw.
            var sockBuffLength = Convert.ToInt16(ConfigurationManager.AppSettings["SocketReceiveBuffer"]);
            if (sockBuffLength == 0)
            {
                logger.InfoFormat("SocketReceiveBuffer parameter not found, using default of {0}", 1024);
            }
            else
            {
                logger.InfoFormat("SocketReceiveBuffer is {0}", sockBuffLength);
            }
            _socketListenerTimer.Start();
        }

        protected override void OnStop()
        {
            logger.Info("Service stopped.");
        }

        private void StartListening()
        {
            try
            {
                logger.DebugFormat("host name: {0}", Dns.GetHostName());
                // Picks the first IPv4 address in the host's DNS entry, falling back to the first
                // address of any family; a nonempty ListenAddress setting replaces that choice.
                IPHostEntry ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress ipAddress = ipHostInfo.AddressList[0];
                foreach (var ip in ipHostInfo.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ipAddress = ip;
                        break;
                    }
                }
                var listenAddress = ConfigurationManager.AppSettings["ListenAddress"];
                if (!string.IsNullOrEmpty(listenAddress))
                {
                    ipAddress = IPAddress.Parse(listenAddress);
                }

                var localEndPoint = new IPEndPoint(ipAddress, _port);
                logger.DebugFormat("Local address and port: {0}", localEndPoint.ToString());

                // Create a TCP/IP socket.
                var listener = new System.Net.Sockets.Socket(localEndPoint.Address.AddressFamily,
                                       System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

                // Bind the socket to the local endpoint and listen for incoming connections.
                listener.Bind(localEndPoint);
                // int.MaxValue requests the largest backlog the operating system will allow.
                listener.Listen(int.MaxValue);

                // The event is reset before BeginAccept so WaitOne blocks until a callback sets
                // it; the loop ends only by an exception.
                while (true)
                {
                    // Set the event to nonsignaled state.
                    Globals.AllDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    logger.Debug("Waiting for a connection ...");
                    listener.BeginAccept(SocketListener.AcceptCallback, listener);

                    // Wait until a connection is made before continuing.
                    Globals.AllDone.WaitOne();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                // Other exceptions are only logged, so listening stays stopped until the service
                // starts again.
                if (ex is System.Net.Sockets.SocketException)
                {
                    // try again a second later: the port may be free or the host name found by then
                    _socketListenerTimer.Start();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SocketListenerTimer = new System.Windows.Forms.Timer(this.components);
            this.ServiceName = "DorverenTCPIPManager";
        }
    }
}
