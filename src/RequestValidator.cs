/*
 * Splits a client message of the form <FUNCTION>name<PARMLIST>parameters into Function and
 * ParmList. Parse returns an empty string when both parts are found and nonempty. Otherwise it
 * returns an error text holding the masked message and the current time. SocketListener treats the
 * empty result as a valid request.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace TcpIpManager
{
    public class RequestValidator
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof (RequestValidator));
        private string _parmList;
        private string _function;

        public string ParmList
        {
            get { return _parmList; }
            set { _parmList = value; }
        }

        public string Function
        {
            get { return _function; }
            set { _function = value; }
        }

        public string Parse(string data)
        {
            try
            {
                var response = new StringBuilder();

                // encrypt sensitive data for logging
                var dataEncryptor = new DataEncryptor();
                var encryptedData = dataEncryptor.Encrypt(data);

                // the client will send a string formatted as <FUNCTION>[function name]<PARMLIST>[parm list]

                var r = new Regex(@"<FUNCTION>(?<function>.+)<PARMLIST>(?<parmlist>.+)");
                var m = r.Match(data);
                if (m.Success)
                {
                    if (m.Groups["function"].Success)
                    {
                        _function = m.Groups["function"].Value;
                    }
                    if (m.Groups["parmlist"].Success)
                    {
                        _parmList = m.Groups["parmlist"].Value;
                    }
                }

                // A failed match leaves the fields as they were; ProcessData makes a new instance
                // per message, so there they are still null.
                if (_function == null || _parmList == null || _function.Equals(String.Empty) ||
                    _parmList.Equals(String.Empty))
                {
                    response.AppendFormat("Function parameters are missing or invalid. Parameter = {0}. Timestamp = {1}.",
                                          encryptedData, DateTime.Now);
                }
                return response.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
            return string.Empty;
        }
    }
}
