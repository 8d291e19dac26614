/*
 * Runs a small HTTP server on one background thread that both accepts and services connections,
 * polling every 30 ms with no per-client threads. Clients live in a fixed array of 300 slots: a
 * new socket takes the lowest unset slot, or is closed when all are taken. Each client has 15
 * seconds to send a CRLF-terminated line that WSHelpers accepts as a request; after that, each
 * pass only sends its queued outbound packets until SendPacket fails. Die sets the stop flag,
 * stops the listener and disconnects every set client.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace cb0tServer
{
    class WebServer
    {
        /// <summary>
        /// The slots stay null until the listener binds and they are filled with empty objects,
        /// which is why Die checks for null.
        /// </summary>
        private WebClientObject[] clients = new WebClientObject[300];

        private Thread thread;
        private TcpListener listener;
        private bool terminate;

        public void Init(int port)
        {
            // The port is passed boxed as an object and cast back to int inside HttpThread.
            thread = new Thread(new ParameterizedThreadStart(HttpThread));
            thread.Start(port);
        }

        public void Die()
        {
            if (listener != null)
            {
                // The loop checks this flag at the top of each pass, so the thread exits within
                // one pass after Die.
                terminate = true;

                try
                {
                    listener.Stop();
                }
                catch { }

                foreach (WebClientObject wsobj in clients)
                {
                    if (wsobj != null && wsobj.IsSet())
                    {
                        wsobj.Disconnect();
                    }
                }
            }
        }

        private void HttpThread(object args)
        {
			// just in case it doesn't exist
			DefaultWebpage.Check();

            terminate = false;
            listener = new TcpListener(IPAddress.Any, (int)args);

            try
            {
                listener.Start();
            }
            catch
            {
                // On a bind failure the thread ends after showing the message, leaving the slots
                // null.
                MessageBox.Show("CRITICAL ERROR: UNABLE TO BIND PORT " + (int)args);
                return;
            }

            for (int i = 0; i < clients.Length; i++)
            {
                clients[i] = new WebClientObject();
            }

            while(true)
            {
                if (terminate)
                {
                    break;
                }

                // Pending keeps AcceptSocket from blocking, so existing clients are still serviced
                // when no new connection is waiting.
                if (listener.Pending())
                {
                    Socket socket = listener.AcceptSocket();

                    // allocate user-space
                    int id = NextAvailable();

                    // When all slots are full, the new socket is disconnected and closed straight
                    // away.
                    if (id == -1)
                    {
                        try
                        {
                            socket.Disconnect(false);
                        }
                        catch
                        {
                        }
                        socket.Close();
                    }
                    else
                    {
                        clients[id] = new WebClientObject(socket);
                    }
                }

				ServiceUserSockets();

                Thread.Sleep(30);
            }
		}
		
        private void ServiceUserSockets()
        {
            // Whole seconds, compared against each client's spawn_time for the 15-second request
            // deadline.
            int now = (int)Helpers.UnixTime();
			SocketError err;
			byte[] readbuf;
			int r;
			byte[] received;
			int cr_index;
			int lf_index;
			byte[] line;

            foreach (WebClientObject wsobj in clients)
            {
                if (wsobj.IsSet())
                {
                    if (!wsobj.request_obtained)
                    {
                        // they have 15 seconds to populate this, otherwise, it's destroyin' time
                        if (wsobj.spawn_time + 15 < now)
                        {
                            wsobj.Disconnect();
                            continue;
                        }
						
						err = SocketError.Success;
						readbuf = new byte[8196];

						r = 0;
						
						try
						{
							// Reads only the bytes currently available. If Receive throws, r stays
							// 0 and the pass is treated as a zero-byte read.
							r = wsobj.socket.Receive(readbuf, 0, wsobj.socket.Available, SocketFlags.None, out err);
						}
						catch{}
						
						// WouldBlock resets the failure count. Any other zero-byte result
						// increments it after comparing, so the client is disconnected on the
						// fifth consecutive failure, when the count of 4 exceeds 3.
						if (r == 0)
						{
							if (err == SocketError.WouldBlock)
							{
								wsobj.receive_fails = 0;
							}
							else if (wsobj.receive_fails++ > 3)	// fail
							{
								// connection was reset?
                                wsobj.Disconnect();
								continue;
							}
						}
						else
						{
							wsobj.receive_fails = 0;
							
							// OK
							received = new byte[r];
							Array.Copy(readbuf,0,received,0,r);
							
							wsobj.AddBytes(received);
						}
						
						// read received data, any pending?
						readbuf = wsobj.GetBytes();
						
						if (readbuf != null)
						{
							// More than 4096 buffered bytes still waiting to be consumed ends the
							// connection.
							if (readbuf.Length > 4096)
							{
								// more than a 4096 char line?
								wsobj.Disconnect();
								continue;
							}
							
							// find the line with newline
							cr_index = Array.IndexOf(readbuf, (byte)0x0D);
							lf_index = Array.IndexOf(readbuf, (byte)0x0A);
							
							// Uses the first CR and the first LF in the buffer. For example, for
							// "GET / HTTP/1.1\r\n", cr_index is 14 and lf_index is 15, giving a
							// 14-byte line.
							if (cr_index > -1 && lf_index == cr_index + 1)	// 0d0a?  should be on all browsers send http headers this way.  exception is "\n" surely
							{
								// exception at unpaired would just hang the connection for 15 seconds.  acceptable i think
								line = new byte[cr_index];
								
								Array.Copy(readbuf,0,line,0,cr_index);
								
								// Drops the line plus its CRLF, so the next pass starts at the
								// following line. Only one line is handled per pass.
								wsobj.RemoveBytes(cr_index + 2);
								
								if (WSHelpers.ProcessReceivedLine(wsobj, line))
								{
									// begin to populate the packet outbounds for this file
									if (!WSHelpers.PopulateOutboundPackets(wsobj))
									{
										wsobj.Disconnect();
										continue;
									}
									
									// Set only after the outbound packets are populated, so later
									// passes take the send branch and the 15-second deadline no
									// longer applies.
									wsobj.request_obtained = true;
								}
							}
						}
                    }
                    else
                    {
						// One packet is sent per pass, and a false result from SendPacket
						// disconnects the client.
						if (!wsobj.SendPacket())
						{
							wsobj.Disconnect();
							continue;
						}
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lowest index of an unset slot, or -1 when all 300 slots are in use.
        /// </summary>
        private int NextAvailable()
        {
            for (int i = 0; i < clients.Length; i++)
            {
                if (!clients[i].IsSet())
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
