using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace TcpIpManager.Tests
{
    // The service as its host starts it, on 127.0.0.1:8001 (src/App.config), with the gateway stand-in on 127.0.0.1:8443.
    // Another socket holds the port when it first tries to listen, and frees it before the next second.
    public class RunningService : EPBService
    {
        public RunningService()
        {
            var gateway = Assembly.Load("PayflowGateway").EntryPoint;
            new Thread(() => gateway.Invoke(null, new object[] {new[] {"8443"}})) {IsBackground = true}.Start();
            using (var busy = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                busy.Bind(new IPEndPoint(IPAddress.Loopback, 8001));
                busy.Listen(1);
                OnStart(new string[0]);
                Thread.Sleep(1500);
            }
        }
    }

    public class ServiceTests : IClassFixture<RunningService>
    {
        private const string Request = "<FUNCTION>verisign<PARMLIST>127.0.0.1|8443|30|TRXTYPE=S&TENDER=C&USER=u&PWD=p&ACCT=4111111111111111&EXPDATE=1230&AMT=12.50&COMMENT1=";
        private const string Approved = "^RESULT=0&PNREF=\\w{12}&RESPMSG=Approved&AUTHCODE=\\w{6}$";
        private readonly RunningService _service;

        public ServiceTests(RunningService service)
        {
            _service = service;
        }

        private static Socket Connect()
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {ReceiveTimeout = 10000};
                    client.Connect("127.0.0.1", 8001);
                    return client;
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }

        private static void AssertNoReply(Socket client, string data)
        {
            client.Send(Encoding.ASCII.GetBytes(data));
            Thread.Sleep(1000);
            Assert.Equal(0, client.Available);
        }

        private static string Exchange(Socket client, string data)
        {
            client.Send(Encoding.ASCII.GetBytes(data));
            var buffer = new byte[1024];
            return Encoding.ASCII.GetString(buffer, 0, client.Receive(buffer));
        }

        [Fact]
        public void TransactionsOnOneConnectionGetTheirOwnReplies()
        {
            using (var client = Connect())
            {
                Assert.Matches(Approved, Exchange(client, Request));
                Assert.Equal("RESULT=23&RESPMSG=Invalid account number", Exchange(client, Request.Replace("&ACCT=4111111111111111", "")));
            }
        }

        [Fact]
        public void SockLenMessageIsAnsweredOnceWhole()
        {
            string body = Request + "&COMMENT2=" + new string('x', 1100);
            int length = body.Length + "<SOCKLEN>0000<".Length;
            string message = string.Format("<SOCKLEN>{0}<{1}", length, body);
            using (var client = Connect())
            {
                AssertNoReply(client, message.Substring(0, 600));
                Assert.Matches(Approved, Exchange(client, message.Substring(600)));
            }
        }

        [Fact]
        public void MalformedRequestIsIgnoredAndConnectionKeepsReading()
        {
            using (var client = Connect())
            {
                AssertNoReply(client, "hello");
                Assert.Matches(Approved, Exchange(client, Request));
            }
            string message = string.Format("<SOCKLEN>{0}<{1}", Request.Length + "<SOCKLEN>000<".Length, Request);
            using (var client = Connect())
            {
                AssertNoReply(client, "<SOCKLEN>17<hello");
                AssertNoReply(client, message.Substring(0, 60));
                Assert.Matches(Approved, Exchange(client, message.Substring(60)));
            }
        }

        [Fact]
        public void GatewayFailureGetsEmptyResponse()
        {
            var emptyResponse = new ResourceManager("TcpIpManager.Resources.Strings", typeof(EPBService).Assembly).GetString("EmptyResponse");
            Assert.False(string.IsNullOrEmpty(emptyResponse));
            using (var client = Connect())
            {
                Assert.Equal("RESULT=&RESPMSG=" + emptyResponse + "&PNREF=&AUTHCODE=", Exchange(client, Request.Replace("|8443|", "|9|")));
            }
        }

        [Fact]
        public void InstallerInstallsTheServiceThatRuns()
        {
            var installers = new ProjectInstaller().Installers;
            var serviceInstaller = installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(_service.ServiceName, serviceInstaller.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
