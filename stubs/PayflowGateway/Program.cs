// Stands in for the Payflow Pro gateway, which can't be reached here: serves http://127.0.0.1:PORT/ and
// answers each posted NAME=VALUE request in the gateway's NAME=VALUE form. Usage: PayflowGateway.exe PORT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace PayflowGateway
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("Payflow gateway stand-in listening on http://127.0.0.1:{0}/", args[0]);
            while (true)
            {
                var context = listener.GetContext();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                byte[] reply = Encoding.UTF8.GetBytes(Answer(body));
                context.Response.ContentType = "text/namevalue";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        private static string Answer(string body)
        {
            var parms = new Dictionary<string, string>();
            foreach (var nvp in body.Split('&'))
            {
                var parts = nvp.Split(new[] {'='}, 2);
                parms[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }
            string value;
            if (!parms.TryGetValue("USER", out value) || value == "" || !parms.TryGetValue("PWD", out value) || value == "")
            {
                return "RESULT=1&RESPMSG=User authentication failed";
            }
            if (!parms.TryGetValue("ACCT", out value) || value == "" || !value.All(char.IsDigit))
            {
                return "RESULT=23&RESPMSG=Invalid account number";
            }
            decimal amount;
            if (!parms.TryGetValue("AMT", out value) || !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                return "RESULT=4&RESPMSG=Invalid amount";
            }
            string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            return string.Format("RESULT=0&PNREF={0}&RESPMSG=Approved&AUTHCODE={1}", id.Substring(0, 12), id.Substring(12, 6));
        }
    }
}
