/*
 * Masks sensitive values in an '&'-separated name=value string before it is logged, keeping names
 * and layout so log lines stay readable. Encrypt matches fields by name prefix, so a name like
 * ACCTTYPE is handled as ACCT is. On any exception it logs the message and returns the input as
 * given.
 */
using System;
using System.Linq;
using System.Text;
using log4net;

namespace TcpIpManager
{
    public class DataEncryptor
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof (DataEncryptor));

        /// <summary>
        /// Encrypt certain data field values to protect sensitive data. Currently, CC account number, expiry, CVV, password, street, ZIP and swipe data will be protected.
        /// </summary>
        public string Encrypt(string data)
        {
            try
            {
                var response = new StringBuilder();
                // An empty string splits into one empty segment, which is appended as "&" and
                // trimmed at the end, giving "".
                string[] parms = data.Split('&');
                foreach (string parm in parms)
                {
                    string value = string.Empty;
                    string[] nvp = parm.Split('=');
                    // Exactly one '=' means a plain pair; values containing '=' take the later
                    // branch, and segments without '=' are copied as they are.
                    if (nvp.Count() == 2)
                    {
                        if (nvp[0].StartsWith("ACCT"))
                        {
                            if (nvp[1].Length > 3)
                            {
                                // Keeps the last four characters and pads with '*' to 16:
                                // "4111111111111111" becomes "************1111", and a 20-digit
                                // value also comes out 16 long. Values of three characters or
                                // fewer are copied unchanged.
                                value = nvp[1].Remove(0, nvp[1].Length - 4).PadLeft(16, '*');
                            }
                            else
                            {
                                value = nvp[1];
                            }
                        }
                        else if (nvp[0].StartsWith("EXPDATE") || nvp[0].StartsWith("CVV2") ||
                                 nvp[0].StartsWith("PWD") || nvp[0].StartsWith("STREET") ||
                                 nvp[0].StartsWith("ZIP"))
                        {
                            // Replaces each character with '*', so the value's length stays
                            // visible.
                            value = new string('*', nvp[1].Length);
                        }
                        else if (nvp[0].StartsWith("SWIPE"))
                        {
                            value = new string('*', nvp[1].Length);
                        }
                        else
                        {
                            value = nvp[1];
                        }
                        response.AppendFormat("{0}={1}&", nvp[0], value);
                    }
                    else if (nvp.Count() > 2)
                    {
                        // A value that itself contains '=' arrives split into several segments.
                        // Each is masked or kept by the name rule and rejoined with '=', so
                        // "SWIPE=ab=cd" becomes "SWIPE=**=**".
                        var sb = new StringBuilder();
                        for (int i = 1; i < nvp.Length; i++)
                        {
                            if (nvp[0].StartsWith("SWIPE") || nvp[0].StartsWith("ACCT") ||
                                nvp[0].StartsWith("EXPDATE") || nvp[0].StartsWith("CVV2") ||
                                nvp[0].StartsWith("PWD") || nvp[0].StartsWith("STREET") ||
                                nvp[0].StartsWith("ZIP"))
                            {
                                value = new string('*', nvp[i].Length);
                            }
                            else
                            {
                                value = nvp[i];
                            }
                            sb.AppendFormat("{0}=", value);
                        }
                        if (sb.Length > 0)
                        {
                            sb.Remove(sb.Length - 1, 1);
                        }
                        response.AppendFormat("{0}={1}&", nvp[0], sb.ToString());
                    }
                    else
                    {
                        response.AppendFormat("{0}&", parm);
                    }
                }
                // Removes the '&' left after the last segment.
                if (response.ToString().EndsWith("&"))
                {
                    response.Remove(response.Length - 1, 1);
                }
                return response.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
            return data;
        }
    }
}
