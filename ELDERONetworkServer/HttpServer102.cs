/*
 * Accepts TCP connections and hands each one to a pooled HttpClient102, which reads and answers
 * one request by itself. Start fills the pool, binds the listener, keeps several accepts
 * outstanding and launches a housekeeping loop. Every 50 ms that loop returns closed clients to
 * the pool, times out idle ones and publishes queue sizes to Counter102. A client moves from the
 * pool to the connected queue when accepted, sometimes through the timed-out queue, and back to
 * the pool after Recycle. Stop closes the listener and ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ELDERO.Network.Server
{
    public class HttpServer102
    {
        Socket listenSocket;
        bool started;
        DateTime startedTime;
        /// <summary>
        /// When true, a connection that finds the pool empty is refused unless its address matches
        /// superAddressList.
        /// </summary>
        bool limitConcurrentClient = true;
        /// <summary>
        /// Buffer size for every client; it also bounds the largest request and reply a client can
        /// hold.
        /// </summary>
        int clientBufferSize = 32768;
        int clientPoolSize = 1000;

        /// <summary>
        /// clientPool holds idle clients and connectedClientQueue holds clients serving a
        /// connection. timeoutedClientQueue holds clients whose socket was disposed for timing out
        /// but that have not yet reported Closed.
        /// </summary>
        ConcurrentQueue<HttpClient102> clientPool = new ConcurrentQueue<HttpClient102>();
        ConcurrentQueue<HttpClient102> connectedClientQueue = new ConcurrentQueue<HttpClient102>();
        ConcurrentQueue<HttpClient102> timeoutedClientQueue = new ConcurrentQueue<HttpClient102>();

        /// <summary>
        /// Remote address prefixes allowed past the pool limit, compared with StartsWith against
        /// the endpoint text.
        /// </summary>
        List<string> superAddressList = new List<string>();

        public HttpServer102()
        {
        }

        public bool LimitConcurrentClient
        {
            get
            {
                return limitConcurrentClient;
            }

            set
            {
                limitConcurrentClient = value;
            }
        }

        public int ClientBufferSize
        {
            get
            {
                return clientBufferSize;
            }
            set
            {
                clientBufferSize = value;
            }
        }

        public int ClientPoolSize
        {
            get
            {
                return clientPoolSize;
            }
            set
            {
                clientPoolSize = value;
            }
        }

        public bool Started
        {
            get
            {
                return started;
            }
        }

        public DateTime StartedTime
        {
            get
            {
                return startedTime;
            }
        }

        public double ElapsedMinutes
        {
            get
            {
                if (Started == false)
                    return 0;

                return (DateTime.Now - StartedTime).TotalMinutes;
            }
        }

        public double ElapsedHours
        {
            get
            {
                if (Started == false)
                    return 0;

                return (DateTime.Now - StartedTime).TotalHours;
            }
        }

        public void SetResponder(Action<HttpClient102> responder)
        {
            HttpClient102.SetResponder(responder);
        }

        /// <summary>
        /// Must run before any accept, since OnAccepted takes clients from the pool.
        /// </summary>
        void Init()
        {
            for (int i = 0; i < clientPoolSize; ++i)
            {
                clientPool.Enqueue(new HttpClient102(clientBufferSize));
            }

            superAddressList.Add("192.168.");
            superAddressList.Add("127.0.0.1");
            superAddressList.Add("203.0.113.46");
            superAddressList.Add("203.0.113.47");
            superAddressList.Add("203.0.113.48");
            superAddressList.Add("203.0.113.49");
            superAddressList.Add("203.0.113.50");
            superAddressList.Add("203.0.113.51");
            superAddressList.Add("203.0.113.52");
        }

        /// <summary>
        /// Listens on every IPv4 address at the given port, with a backlog of 128 pending
        /// connections.
        /// </summary>
        void Listen(int port)
        {
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
            listenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
            listenSocket.Listen(128);
        }

        /// <summary>
        /// Housekeeping loop that runs until started is cleared; an exception in one pass is
        /// counted and logged without stopping the loop.
        /// </summary>
        async private void ServerThread()
        {
            while (started == true)
            {
                try
                {
                    await Task.Delay(50);

                    Counter102.Increment(CounterNames.HelperLoop);

                    KillZombies();
                    KillSleepers();

                    Counter102.Set(CounterNames.ClientPool, clientPool.Count);
                    Counter102.Set(CounterNames.ConnectedClient, connectedClientQueue.Count);
                    Counter102.Set(CounterNames.TimeoutedClient, timeoutedClientQueue.Count);

                    await Logger102.FlushAsync();
                }
                catch (Exception ex)
                {
                    Counter102.Increment(CounterNames.Exception);
                    Logger102.WriteException(ex);
                }
            }

            try
            {
                Logger102.WriteLine("Server Stopped at {0}", DateTime.Now);
                await Logger102.FlushAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scans at most the clients queued when it starts. Closed ones are recycled into the pool.
        /// The first still-open one goes back to the tail and ends the pass, so the rest wait for a
        /// later pass.
        /// </summary>
        void KillSleepers()
        {
            var count = timeoutedClientQueue.Count;
            if (count == 0)
                return;

            HttpClient102 client = null;
            for (var i = 0; i < count; ++i)
            {
                if (timeoutedClientQueue.TryDequeue(out client) == false)
                    break;

                if (client.Closed == true)
                {
                    client.Recycle();
                    clientPool.Enqueue(client);
                }
                else
                {
                    timeoutedClientQueue.Enqueue(client);
                    break;
                }
            }
        }

        /// <summary>
        /// Runs the same bounded scan over connected clients. Closed ones are recycled, and
        /// timed-out ones have their socket disposed and move to the timed-out queue. The first
        /// client that is neither goes back to the tail and ends the pass.
        /// </summary>
        void KillZombies()
        {
            var count = connectedClientQueue.Count;
            if (count == 0)
                return;

            HttpClient102 client = null;
            for (int i = 0; i < count; ++i)
            {
                if (connectedClientQueue.TryDequeue(out client) == false)
                {
                    break;
                }

                if (client.Closed == true)
                {
                    client.Recycle();
                    clientPool.Enqueue(client);
                }
                else if (client.ReceiveTimeouted == true)
                {
                    Counter102.Increment(CounterNames.Timeout);
                    client.Timeout();
                    timeoutedClientQueue.Enqueue(client);
                }
                else
                {
                    connectedClientQueue.Enqueue(client);
                    break;
                }
            }
        }

        /// <summary>
        /// started is set first because PostAccept does nothing while it is false. With 4
        /// processors, 8 accepts are kept pending at once.
        /// </summary>
        public bool Start(int port)
        {
            try
            {
                this.started = true;
                this.startedTime = DateTime.Now;
                Init();
                Listen(port);
                for (int i = Environment.ProcessorCount * 2; i > 0; --i)
                    PostAccept(null);

                Task.Factory.StartNew(ServerThread, TaskCreationOptions.LongRunning);

                Logger102.WriteLine("Server Started with PortNumber:{0} ProcessCount:{1} When {2}", port, Environment.ProcessorCount, this.startedTime);
                return true;
            }
            catch (Exception ex)
            {
                // A failed start leaves started false and reports false to the caller.
                Logger102.WriteLine(ex.ToString());
                started = false;
                return false;
            }
        }

        /// <summary>
        /// Closes the listener with a 60 second timeout and clears started, which ends the
        /// housekeeping loop and stops accepts from being reposted.
        /// </summary>
        public void Stop()
        {
            Logger102.WriteLine("Server Stop triggered at {0}", DateTime.Now);

            this.listenSocket.Close(60);
            started = false;
        }

        /// <summary>
        /// Starts one accept, creating the event args on first use and reusing them afterwards;
        /// AcceptSocket is cleared so the next accept creates a new socket. A synchronous
        /// completion does not raise Completed, so OnAccepted is called here.
        /// </summary>
        void PostAccept(SocketAsyncEventArgs acceptEventArg)
        {
            if (started == false)
                return;

            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnAccepted);
            }
            else
            {
                acceptEventArg.AcceptSocket = null;
            }

            var pending = true;
            try
            {
                pending = this.listenSocket.AcceptAsync(acceptEventArg);
            }
            catch (Exception ex)
            {
                Logger102.WriteLine(ex.ToString());
            }
            finally
            {
                if (pending == false)
                    OnAccepted(null, acceptEventArg);
            }
        }

        /// <summary>
        /// For IPv4 the endpoint text is 'address:port', so a prefix entry matches every address
        /// that begins with it.
        /// </summary>
        bool IsSuperSocket(Socket socket)
        {
            var addr = socket.RemoteEndPoint.ToString();
            foreach (var address in superAddressList)
            {
                if (addr.StartsWith(address))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts every accept completion, including failed ones, and always reposts the same event
        /// args, so the number of pending accepts stays constant.
        /// </summary>
        void OnAccepted(object sender, SocketAsyncEventArgs e)
        {
            Counter102.Increment(CounterNames.Connection);

            var serverSocket = e.AcceptSocket;
            if (e.SocketError != SocketError.Success)
            {
                serverSocket?.Close();
                PostAccept(e);
                return;
            }

            // With the pool empty, an extra client is created when limiting is off or the peer
            // matches superAddressList. That client is later recycled into the pool, so the pool
            // can grow past ClientPoolSize.
            HttpClient102 client = null;
            if (clientPool.TryDequeue(out client) == false)
            {
                if (limitConcurrentClient == false || IsSuperSocket(serverSocket) == true)
                {
                    client = new HttpClient102(clientBufferSize);
                }
                else
                {
                    Counter102.Increment(CounterNames.Kick);
                    serverSocket.Close();
                    PostAccept(e);
                    return;
                }
            }

            // Connected runs before queuing so the housekeeping loop sees Closed as false. The
            // client is queued before receiving so it is tracked even if the request completes and
            // closes synchronously.
            client.Connected(serverSocket);
            connectedClientQueue.Enqueue(client);
            client.BeginReceiveHeader();

            PostAccept(e);
        }
    }
}
