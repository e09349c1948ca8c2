/*
 * Maps a processor name, ignoring case, to an IProcessor; only "paypal" is known, and other names
 * give null.
 */
using System;
using log4net;

namespace TcpIpManager.CreditCardProcessors
{
    public class ProcessorFactory
    {
        public static IProcessor CreateProcessor(string processorName)
        {
            if (processorName.ToLower().Equals("paypal"))
            {
                return new PayPalProcessor();
            }
            return null;
        }
    }
}
