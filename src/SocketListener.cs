/*
 * Asynchronous socket callbacks that read client requests, run them through a card processor and
 * write replies, with one receive pending per connection at a time. AcceptCallback finishes an
 * accept, sets Globals.AllDone so the service loop can post the next one, and starts reading into
 * a new StateObject. ReadCallback gathers ASCII text until a message looks complete, then hands it
 * to ProcessData. Completeness comes from a leading <SOCKLEN>n length or, without one, from a read
 * shorter than the buffer. ProcessData validates, processes, sends the reply and posts the next
 * receive, and SendCallback finishes the send.
 */
using System;
using System.Configuration;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using TcpIpManager.CreditCardProcessors;
using log4net;

namespace TcpIpManager
{
    public class SocketListener
    {
        private static readonly ILog logger = LogManager.GetLogger(typeof (SocketListener));

        public static void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                var listener = (Socket) ar.AsyncState;
                var handler = listener.EndAccept(ar);
                // Set right after EndAccept so the accept loop can post the next accept while this
                // connection is being read.
                Globals.AllDone.Set();

                // get size of the receive buffer from the config file
                var bufferSize = Convert.ToInt32(ConfigurationManager.AppSettings["SocketReceiveBuffer"]);
                // A missing setting converts to 0, and 1024 is used instead.
                if (bufferSize == 0)
                {
                    bufferSize = 1024;
                }
                logger.DebugFormat("bufferSize is {0}", bufferSize);

                var state = new StateObject(bufferSize) {WorkSocket = handler};
                handler.BeginReceive(state.buffer, 0, state.BufferSize, 0, ReadCallback, state);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        public static void ReadCallback(IAsyncResult ar)
        {
            try
            {
                var state = (StateObject) ar.AsyncState;
                var handler = state.WorkSocket;

                int bytesRead = handler.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // ASCII decoding gives one character per byte, so sb.Length can be compared
                    // with the SOCKLEN byte count.
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));

                    // check for data length if we don't have that yet
                    if (state.ExpectedDataLength == 0)
                    {
                        // Tried again on each chunk while no length is known, so a header split
                        // across reads is found once it is whole.
                        state.ExpectedDataLength = CheckForDataLength(state);
                    }

                    // Only logged when a length is known; with 0, the double division gives
                    // Infinity and does not throw.
                    double pctComplete = (double) state.sb.Length/state.ExpectedDataLength;
                    if (state.ExpectedDataLength > 0)
                    {
                        logger.DebugFormat("Received data is {0} bytes. Expecting {1} bytes. {2} complete, SocketId: {3}", bytesRead, state.ExpectedDataLength, pctComplete.ToString("P"), state.SocketId);
                    }
                    else
                    {
                        logger.DebugFormat("Received data is {0} bytes for SocketId: {1}", bytesRead, state.SocketId);
                    }

                    // With SOCKLEN, reading continues until the text reaches the stated length,
                    // which includes the header itself. Without it, a full buffer means more may
                    // follow: with a 1024 buffer, 1500 bytes arrive as 1024 then 476, and the
                    // shorter read ends the message. An unframed message of exactly 1024 bytes
                    // waits for further data.
                    if ((state.ExpectedDataLength > 0 && state.sb.Length < state.ExpectedDataLength) || (state.ExpectedDataLength == 0 && bytesRead == state.BufferSize))
                    {
                        // The entire message has not been received, get more.
                        handler.BeginReceive(state.buffer, 0, state.BufferSize, 0, ReadCallback, state);
                    }
                    else
                    {
                        logger.DebugFormat("All data received for SocketId {0}. Total data length: {1}. Processing message.", state.SocketId, state.sb.Length);
                        // On success, ProcessData has already posted the next receive, so a
                        // receive is posted here only on failure, keeping exactly one pending.
                        if (!ProcessData(state, handler))
                        {
                            // Unframed text is kept, so later bytes can complete a message that
                            // was cut short.
                            if (state.ExpectedDataLength > 0)
                            {
                                // the whole framed message is not valid: drop it and read the next one
                                state.sb.Clear();
                                state.ExpectedDataLength = 0;
                            }
                            handler.BeginReceive(state.buffer, 0, state.BufferSize, 0, ReadCallback, state);
                        }
                    }
                }
                else
                {
                    // A zero-byte read means the peer has closed its side.
                    logger.DebugFormat("Close detected. Shutting down socket {0}", state.SocketId);
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Close();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                ((StateObject) ar.AsyncState).WorkSocket.Close();
            }
        }

        /// <summary>
        /// Returns true once a valid request is answered, with the buffer cleared and a new receive
        /// posted; on false, ReadCallback handles both.
        /// </summary>
        private static bool ProcessData(StateObject state, Socket handler)
        {
            var rv = new RequestValidator();
            if (rv.Parse(state.sb.ToString()).Equals(String.Empty))
            {
                string response = string.Empty;
                // call the appropriate credit card processor
                if (rv.Function.ToLower().Equals("verisign"))
                {
                    IProcessor processor = ProcessorFactory.CreateProcessor("Paypal");
                    if (processor != null)
                    {
                        logger.Debug("Paypal processor found.");
                        processor.ProcessTransaction(rv.ParmList);
                        response = processor.GetResponse();
                    }
                }
                var de = new DataEncryptor();
                logger.InfoFormat("Sending response for '{0}', SocketId: {1}", de.Encrypt(state.sb.ToString()), state.SocketId);
                // Cleared before the next receive so the next message starts empty and its SOCKLEN
                // header is looked for again.
                state.sb.Clear();
                state.ExpectedDataLength = 0;
                SendResponse(state, response);
                handler.BeginReceive(state.buffer, 0, state.BufferSize, 0, ReadCallback, state);
                return true;
            }
            else
            {
                logger.WarnFormat("Data '{0}' is not a valid processor request. Ignoring.", new DataEncryptor().Encrypt(state.sb.ToString()));
                return false;
            }
            
        }

     
        public static void SendCallback(IAsyncResult ar)
        {
            try
            {
                var state = (StateObject) ar.AsyncState;
                var handler = state.WorkSocket;
                
                // Skips EndSend when the socket is already disconnected.
                if (handler.Connected)
                {
                    handler.EndSend(ar);
                }

                // Also releases the accept loop's wait.
                Globals.AllDone.Set();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        private static void SendResponse(StateObject state, String data)
        {
            try
            {
                // A null reply is sent as zero bytes.
                byte[] byteData = Encoding.ASCII.GetBytes(data ?? "");
                var handler = state.WorkSocket;
                logger.InfoFormat("Sending '{0}', SocketId: {1}", data, state.SocketId);
                handler.BeginSend(byteData, 0, byteData.Length, 0, SendCallback, state);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

          private static int CheckForDataLength(StateObject state)
        {
            // Anchored at the start: "<SOCKLEN>57<FUNCTION>..." yields 57, and text not starting
            // with the header yields 0, meaning no length. A number too large for Int32 makes
            // Convert throw, and ReadCallback's catch then closes the socket.
            const string regEx = "^<SOCKLEN>(\\d+)<";
            Match m = Regex.Match(state.sb.ToString(), regEx);
            if (m.Success)
            {
                string lenStr = m.Groups[1].Value;
                logger.DebugFormat("CheckForDataLength: found SOCKLEN value of {0}, SocketId: {1}", lenStr, state.SocketId);
                return Convert.ToInt32(lenStr);
            }
            else
            {
                logger.DebugFormat("No SOCKLEN parameter found; reverting to original algorithm. SocketId: {0}", state.SocketId);
                return 0;
            }
        }

		}
}
