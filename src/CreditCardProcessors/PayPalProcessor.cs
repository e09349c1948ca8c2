/*
 * Sends a card transaction through the PayPal Payflow .NET API and keeps the raw reply string for
 * GetResponse. ProcessTransaction splits its input into host, port, timeout and a name-value
 * payload, then strips empty parameters. It logs masked copies through DataEncryptor and submits
 * with proxy settings read from app config. A failure or an empty reply leaves a fixed error reply
 * with empty RESULT, PNREF and AUTHCODE, so after the call GetResponse has a string to return.
 */
using System;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Text;
using log4net;
using PayPal.Payments.Common.Utility;
using PayPal.Payments.Communication;
using TcpIpManager.Resources;

namespace TcpIpManager.CreditCardProcessors
{
    public class PayPalProcessor : IProcessor
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof (PayPalProcessor));
        private string _response;

        public string Response
        {
            get { return _response; }
            set { _response = value; }
        }

        #region IProcessor Members
 
        /// <summary>
        /// Expects "host|port|timeout|payload", e.g. "host|443|30|TRXTYPE=S&amp;AMT=1.00". With
        /// fewer than four parts, indexing throws and the catch turns that into the error reply;
        /// text after a fourth '|' is not used.
        /// </summary>
        public void ProcessTransaction(string data)
        {
            try
            {
                var parts = data.Split('|');

                var hostAddress = parts[0] ?? "";
                var hostPort = parts[1] ?? "0";
                var timeout = parts[2] ?? "130";
                var payload = parts[3] ?? "";

                // retrieve proxy settings from config file
                string proxyAddress = ConfigurationManager.AppSettings["ProxyAddress"];
                // A missing ProxyPort setting converts to 0.
                int proxyPort = Convert.ToInt32(ConfigurationManager.AppSettings["ProxyPort"]);
                string proxyLogon = ConfigurationManager.AppSettings["ProxyLogon"];
                string proxyPassword = ConfigurationManager.AppSettings["ProxyPassword"];

                var de = new DataEncryptor();
                logger.DebugFormat("Attempting to process Paypal transaction for {0}.", de.Encrypt(data));
                // Remove all empty parameters from the request.
                payload = RemoveEmptyParameters(payload);
                logger.DebugFormat("parameters: {0}", de.Encrypt(payload));

                var payflow = new PayflowNETAPI(hostAddress, Convert.ToInt32(hostPort), Convert.ToInt32(timeout), proxyAddress, proxyPort, proxyLogon, proxyPassword);
                payflow.SubmitTransaction(payload, PayflowUtility.RequestId);
                _response = payflow.TransactionResponse;
                // TransactionContext collects the API's errors; nonempty text is logged but leaves
                // the reply as it is.
                if (!string.IsNullOrEmpty(payflow.TransactionContext.ToString()))
                {
                    logger.ErrorFormat("Payflow API error: {0}", payflow.TransactionContext.ToString());
                }
                if (string.IsNullOrEmpty(_response))
                {
                    // no response from underlying API call, return an error
                    _response = string.Format("RESULT=&RESPMSG={0}&PNREF=&AUTHCODE=", Strings.EmptyResponse);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                _response = string.Format("RESULT=&RESPMSG={0}&PNREF=&AUTHCODE=", Strings.EmptyResponse);
            }
        }

        #endregion

        /// <summary>
        /// Example: "A=1&amp;B=&amp;C=3" becomes "A=1&amp;C=3", and a part with no '=' is kept. If
        /// every pair is empty, the builder stays empty, Remove throws, and the original string
        /// comes back unchanged.
        /// </summary>
        private string RemoveEmptyParameters(string data)
        {
            try
            {
                var sb = new StringBuilder();
                string[] nvps = data.Split('&');
                foreach (var nvp in nvps)
                {
                    if (!nvp.EndsWith("="))
                    {
                        sb.AppendFormat("{0}&", nvp);
                    }
                }
                // Drops the '&' appended after the last kept pair.
                sb.Remove(sb.Length - 1, 1);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
            return data;
        }

        public string GetResponse()
        {
            return Response;
        }
    }
}
