/*
 * Serves one pooled TCP connection at a time, reusing a single buffer and a single
 * SocketAsyncEventArgs first to receive a request and then to send its reply. After Connected,
 * BeginReceiveHeader reads until a blank line ends the header, and ParseHeader pulls out the
 * method, URL and Content-Length. Further receives collect the body, and then the static responder
 * is called. The responder answers through one of the Response methods, whose send completion
 * loops until every byte is out and then closes the socket. The server later calls Recycle to fold
 * the per-connection figures into Counter102 and reset the object for reuse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ELDERO.Network.Server
{
    public class HttpClient102
    {
        /// <summary>
        /// Set by Connected and cleared to null by Recycle.
        /// </summary>
        Socket socket;
        /// <summary>
        /// Request text is decoded into strings before the responder runs, because every Response
        /// method overwrites this buffer from offset 0.
        /// </summary>
        byte[] buffer;

        /// <summary>
        /// Milliseconds since Connected at which the full request arrived and at which the reply
        /// was started; zero means that point was not reached.
        /// </summary>
        long receiveTime;
        long responseTime;

        /// <summary>
        /// Byte totals for this connection, added to Counter102 by Recycle; receivedBytes is also
        /// the write offset for the next receive.
        /// </summary>
        int receivedBytes;
        int sentBytes;

        /// <summary>
        /// Prebuilt status lines keyed by code, each ending in an empty line so no further headers
        /// follow.
        /// </summary>
        static Dictionary<int, byte[]> responseTable;
        static byte[] response200;
        static int response200Length;
        static byte[] crlf2bytes;
        static string[] httpHeaderSeparator;
        static char[] equalSeparator;
        static char[] crlfSeparator;
        static char[] ampSeparator;
        static Encoding ASCII;
        static Encoding UTF8;
     
        /// <summary>
        /// Set once the header has been parsed, so later receives only wait for the body.
        /// </summary>
        bool headerParsed;
        /// <summary>
        /// Total bytes the current reply occupies in the buffer; OnSend keeps sending until
        /// sentBytes reaches it.
        /// </summary>
        int responseLength;
        /// <summary>
        /// Zero while open; Close swaps it to 1 with Interlocked, so only the first of several
        /// concurrent Close calls closes the socket.
        /// </summary>
        int closing;
        /// <summary>
        /// Set by Close and read by the server to decide when the object can go back to the pool.
        /// </summary>
        bool closed;

        /// <summary>
        /// headerLength counts bytes up to and including the blank line; contentLength comes from
        /// the Content-Length header, or is 0 without one.
        /// </summary>
        int headerLength;
        int contentLength;

        string method;
        string header;
        string body;
        string requestUrl;
        string queryString;
        string rawUrl;

        /// <summary>
        /// Called once per complete request and shared by all clients; SetResponder replaces it.
        /// </summary>
        static Action<HttpClient102> responder;

        /// <summary>
        /// One event args object serves both receive and send, so OnReadWrite dispatches on
        /// LastOperation.
        /// </summary>
        SocketAsyncEventArgs args = new SocketAsyncEventArgs();
        /// <summary>
        /// Restarted by Connected; its elapsed milliseconds drive the receive timeout and the
        /// timing counters.
        /// </summary>
        Stopwatch watch = new Stopwatch();

        static HttpClient102()
        {
            responseTable = new Dictionary<int, byte[]>();

            crlf2bytes = new byte[] { 0x0d, 0x0a, 0x0d, 0x0a };
            httpHeaderSeparator = new string[] { ": " };
            equalSeparator = new char[] { '=' };
            crlfSeparator = new char[] { '\r', '\n' };
            ampSeparator = new char[] { '&' };
            ASCII = Encoding.ASCII;
            UTF8 = Encoding.UTF8;

            // Default responder until SetResponder replaces it.
            responder = EchoResponder;

            responseTable.Add(200, Encoding.UTF8.GetBytes(
                "HTTP/1.1 200 Ok\r\n\r\n"));
            responseTable.Add(201, Encoding.UTF8.GetBytes(
                "HTTP/1.1 201 Created\r\n\r\n"));
            responseTable.Add(202, Encoding.UTF8.GetBytes(
                "HTTP/1.1 202 Accepted\r\n\r\n"));
            responseTable.Add(204, Encoding.UTF8.GetBytes(
                "HTTP/1.1 204 No Content\r\n\r\n"));
            responseTable.Add(301, Encoding.UTF8.GetBytes(
                "HTTP/1.1 301 Moved Permanently\r\n\r\n"));
            responseTable.Add(302, Encoding.UTF8.GetBytes(
                "HTTP/1.1 302 Redirection\r\n\r\n"));
            responseTable.Add(304, Encoding.UTF8.GetBytes(
                "HTTP/1.1 304 Not Modified\r\n\r\n"));
            responseTable.Add(400, Encoding.UTF8.GetBytes(
                "HTTP/1.1 400 Bad Request\r\n\r\n"));
            // Unlike the other entries, this one carries one header line before the blank line.
            responseTable.Add(401, Encoding.UTF8.GetBytes(
                "HTTP/1.1 401 Unauthorized\r\n" +
                "WWW-Authenticate: Basic realm=\"\\Server102\\\"\r\n\r\n"));
            responseTable.Add(403, Encoding.UTF8.GetBytes(
                "HTTP/1.1 403 Forbidden\r\n\r\n"));
            responseTable.Add(404, Encoding.UTF8.GetBytes(
                "HTTP/1.1 404 Not Found\r\n\r\n"));
            responseTable.Add(500, Encoding.UTF8.GetBytes(
                "HTTP/1.1 500 Internal Server Error\r\n\r\n"));
            responseTable.Add(501, Encoding.UTF8.GetBytes(
                "HTTP/1.1 501 Not Implemented\r\n\r\n"));
            responseTable.Add(502, Encoding.UTF8.GetBytes(
                "HTTP/1.1 502 Bad Gateway\r\n\r\n"));
            responseTable.Add(503, Encoding.UTF8.GetBytes(
                "HTTP/1.1 503 Service Unavailable\r\n\r\n"));

            // Cached because Response(string) copies this prefix on every call.
            response200 = responseTable[200];
            response200Length = response200.Length;
        }

        public HttpClient102(int bufferSize)
        {
            buffer = new byte[bufferSize];

            args.Completed += new EventHandler<SocketAsyncEventArgs>(OnReadWrite);
            args.SetBuffer(buffer, 0, bufferSize);

            // Starts closed, so a client that was never connected looks finished.
            closed = true;
        }

        /// <summary>
        /// Waits 10 ms on the thread pool, then returns the request body as a 200 reply; if the
        /// send cannot be started, the connection is closed.
        /// </summary>
        static void EchoResponder(HttpClient102 client)
        {
            Task.Delay(10).ContinueWith((dummy) =>
            {
                if (client.Response(client.Body) == false)
                    client.Close();
            });
        }

        internal static void SetResponder(Action<HttpClient102> aResponder)
        {
            responder = aResponder;
        }

        Dictionary<string, string> getValues;
        /// <summary>
        /// Parsed on first read and cached until Recycle clears it.
        /// </summary>
        public Dictionary<string, string> GetValues
        {
            get
            {
                if (getValues == null)
                    ParseGetValues();
                return getValues;
            }
        }

        Dictionary<string, string> headerValues;
        public Dictionary<string, string> HeaderValues
        {
            get
            {
                if (headerValues == null)
                    ParseHeaderValues();
                return headerValues;
            }
        }

        /// <summary>
        /// Valid only while connected, since Recycle sets socket to null.
        /// </summary>
        public string RemoteIPAddress
        {
            get
            {
                var endpoint = (IPEndPoint)socket.RemoteEndPoint;
                return endpoint.Address.ToString();
            }
        }

        /// <summary>
        /// Splits on CR and LF, dropping empty lines, then splits each line at the first ': '. The
        /// request line has no ': ', so it becomes a key with an empty value; for example, 'GET /
        /// HTTP/1.1' maps to ''. Keys compare case-insensitively, and a repeated header keeps its
        /// last value.
        /// </summary>
        void ParseHeaderValues()
        {
            headerValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(header))
            {
                var pairs = header.Split(crlfSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pair in pairs)
                {
                    var splits = pair.Split(httpHeaderSeparator, 2, StringSplitOptions.RemoveEmptyEntries);
                    var key = splits[0];
                    var value = string.Empty;
                    if (splits.Length > 1)
                        value = splits[1];

                    headerValues[key] = value;
                }
            }
        }

        /// <summary>
        /// Splits the query at '&amp;' and each pair at the first '=', unescaping both sides:
        /// 'a=1&amp;b&amp;c=x%20y' gives a='1', b='' and c='x y'. Because empty parts are dropped,
        /// '=v' yields key 'v' with an empty value. Keys are case-sensitive, and the last duplicate
        /// wins.
        /// </summary>
        void ParseGetValues()
        {
            getValues = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(queryString))
            {
                var pairs = queryString.Split(ampSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach (var pair in pairs)
                {
                    var splits = pair.Split(equalSeparator, 2, StringSplitOptions.RemoveEmptyEntries);
                    var key = Uri.UnescapeDataString(splits[0]);
                    var value = string.Empty;
                    if (splits.Length > 1)
                        value = Uri.UnescapeDataString(splits[1]);

                    getValues[key] = value;
                }
            }
        }

        /// <summary>
        /// Called by the server once Closed is true. It adds this connection's byte, request and
        /// timing figures to Counter102, then resets per-request state so the object can serve a
        /// new socket.
        /// </summary>
        public void Recycle()
        {
            if (sentBytes > 0)
            {
                Counter102.Add(CounterNames.WriteByte, sentBytes);
                Counter102.Increment(CounterNames.Response);
            }

            if (receivedBytes > 0)
            {
                Counter102.Add(CounterNames.ReadByte, receivedBytes);
                Counter102.Increment(CounterNames.Receive);
            }

            // Time
            if (receiveTime > 0)
                Counter102.Accumulate(CounterNames.ReceiveTime, receiveTime);
            if (responseTime > 0)
                Counter102.Accumulate(CounterNames.ResponseTime, responseTime);

            if (headerParsed)
                Counter102.Increment(CounterNames.Header);

            receivedBytes = 0;
            receiveTime = 0;
            responseTime = 0;
            sentBytes = 0;

            // Clears only the header region of the buffer; body and reply bytes beyond it are left
            // in place.
            if (headerLength > 0)
            {
                Array.Clear(buffer, 0, headerLength);
                headerLength = 0;
            }

            headerParsed = false;
            socket = null;
            getValues = null;
            headerValues = null;
            queryString = null;
            // Elapsed time since Connected, so RecycleTime averages the whole lifetime of a
            // connection up to its recycling.
            Counter102.Accumulate(CounterNames.RecycleTime, watch.ElapsedMilliseconds);
        }

        public int ReceivedBytes
        {
            get
            {
                return this.receivedBytes;
            }
        }

        public int SentBytes
        {
            get
            {
                return this.sentBytes;
            }
        }

        public bool HeaderParsed
        {
            get
            {
                return this.headerParsed;
            }
        }

        public bool Closed
        {
            get
            {
                return this.closed;
            }
        }

        public string Method
        {
            get
            {
                return this.method;
            }
        }

        public string Body
        {
            get
            {
                return this.body;
            }
        }

        public string RequestUrl
        {
            get
            {
                return this.requestUrl;
            }
        }

        public string QueryString
        {
            get
            {
                return this.queryString;
            }
        }

        public string RawUrl
        {
            get
            {
                return this.rawUrl;
            }
        }

        /// <summary>
        /// Completion callback for receives and sends that finish asynchronously; synchronous
        /// completions call OnReceive or OnSend directly instead.
        /// </summary>
        private void OnReadWrite(object sender, SocketAsyncEventArgs e)
        {
            if (e.LastOperation == SocketAsyncOperation.Receive)
            {
                OnReceive(e);
            }
            else if (e.LastOperation == SocketAsyncOperation.Send)
            {
                OnSend(e);
            }
        }

        /// <summary>
        /// Must be called before BeginReceiveHeader. It resets the close flags and restarts the
        /// timer from which timeouts and timings are measured.
        /// </summary>
        public void Connected(Socket socket)
        {
            this.socket = socket;
            this.closing = 0;
            this.closed = false;
            this.watch.Restart();
        }

        /// <summary>
        /// True only while no full request has arrived and more than 15000 ms have passed since
        /// Connected; once receiveTime is set, the connection never times out here.
        /// </summary>
        public bool ReceiveTimeouted
        {
            get
            {
                if (receiveTime != 0)
                    return false;

                return this.watch.ElapsedMilliseconds > 15000;
            }
        }

        /// <summary>
        /// Receives into the buffer after the bytes already read, capped at the first 8192 bytes;
        /// for example, with 300 bytes read it asks for up to 7892 more. When ReceiveAsync returns
        /// false, the Completed event is not raised, so OnReceive runs here instead.
        /// </summary>
        public void BeginReceiveHeader()
        {
            var pending = true;
            args.SetBuffer(receivedBytes, 8192 - receivedBytes);
            try
            {
                pending = this.socket.ReceiveAsync(args);
            }
            catch (Exception)
            {
                // A throw leaves pending true, so after closing no OnReceive is run.
                Close();
            }
            finally
            {
                if (pending == false)
                    OnReceive(this.args);
            }
        }

        void BeginReceiveBody()
        {
            var pending = true;
            // Asks for exactly the rest of the request: with headerLength 200, contentLength 1000
            // and 700 bytes read, it asks for 500 more. ParseHeader has already checked that the
            // total fits the buffer.
            args.SetBuffer(receivedBytes, (headerLength + contentLength) - receivedBytes);
            try
            {
                pending = this.socket.ReceiveAsync(args);
            }
            catch (Exception)
            {
                Close();
            }
            finally
            {
                if (pending == false)
                    OnReceive(this.args);
            }
        }

        /// <summary>
        /// Called once per completed receive; zero bytes means the peer closed, and that or any
        /// socket error closes the connection.
        /// </summary>
        void OnReceive(SocketAsyncEventArgs e)
        {
            if (e.BytesTransferred == 0 || e.SocketError != SocketError.Success)
            {
                Close();
            }
            else
            {
                receivedBytes += e.BytesTransferred;
                if (!this.headerParsed)
                {
                    // Until the blank line shows up, keep reading header bytes.
                    if (IsHeaderReceived() == false)
                    {
                        BeginReceiveHeader();
                        return;
                    }

                    if (ParseHeader() == false)
                    {
                        Close();
                        return;
                    }
                }

                // Also reached right after the header parse, since the first read may already hold
                // part or all of the body.
                if (receivedBytes < headerLength + contentLength)
                {
                    BeginReceiveBody();
                    return;
                }

                // Recorded before parsing, so a nonzero receiveTime also switches off the 15000 ms
                // receive timeout.
                receiveTime = watch.ElapsedMilliseconds;

                if (ParseBody() == false)
                {
                    Close();
                    return;
                }

                // A responder that throws here is counted under Exception, logged with the raw
                // URL, and its connection is closed.
                try
                {
                    responder(this);
                }
                catch (Exception ex)
                {
                    Counter102.Increment(CounterNames.Exception);
                    Logger102.WriteLine("{0} in {1}", ex, rawUrl);
                    Close();
                }
            }
        }

        /// <summary>
        /// Returns the index of the first full match of pattern within buffer[offset,
        /// offset+count), or -1. Only start positions with room for the whole pattern are tried:
        /// count 10 with a 4-byte pattern tests offset to offset+6, and a count shorter than the
        /// pattern tests none.
        /// </summary>
        int IndexOfBytePattern(byte[] buffer, int offset, int count, byte[] pattern)
        {
            var total = (count - pattern.Length) + 1;
            for (int top = offset; top < offset + total; top++)
            {
                if (buffer[top] == pattern[0])
                {
                    var success = true;
                    for (int up = 1; up < pattern.Length; up++)
                    {
                        if (buffer[top + up] != pattern[up])
                        {
                            success = false;
                            break;
                        }
                    }
                    if (success)
                        return top;
                }
            }

            return -1;
        }

        /// <summary>
        /// The header ends at the first CR LF CR LF, and headerLength becomes the index just past
        /// it. For example, 'GET / HTTP/1.1' followed by two CR LF pairs finds the match at 14 and
        /// sets 18. The scan restarts from 0 after every read.
        /// </summary>
        bool IsHeaderReceived()
        {
            headerLength = IndexOfBytePattern(buffer, 0, receivedBytes, crlf2bytes);
            if (headerLength == -1)
                return false;

            headerLength += 4;
            return true;
        }

        /// <summary>
        /// Parses the ASCII request line and Content-Length; returning false makes OnReceive close
        /// the connection. For 'GET /a%20b?x=1 HTTP/1.1' this gives Method 'GET', RawUrl
        /// '/a%20b?x=1', RequestUrl '/a b' and QueryString 'x=1'.
        /// </summary>
        bool ParseHeader()
        {
            try
            {
                header = ASCII.GetString(buffer, 0, headerLength);

                var firstLinePosition = header.IndexOf('\r');
                if (firstLinePosition == -1)
                    return false;

                var firstLine = header.Substring(0, firstLinePosition);
                var methodPosition = firstLine.IndexOf(' ');
                if (methodPosition == -1)
                    return false;

                method = firstLine.Substring(0, methodPosition);

                // The URL starts at the first '/' in the request line and ends at the next space.
                var urlPosition = firstLine.IndexOf('/');
                if (urlPosition == -1)
                    return false;

                var urlEndPosition = firstLine.IndexOf(' ', urlPosition);
                if (urlEndPosition == -1)
                    return false;

                rawUrl = firstLine.Substring(urlPosition, urlEndPosition - urlPosition);
                var queryPosition = rawUrl.IndexOf('?');
                if (queryPosition != -1)
                {
                    requestUrl = Uri.UnescapeDataString(rawUrl.Substring(0, queryPosition));
                    queryString = rawUrl.Substring(queryPosition + 1);
                }
                else
                {
                    requestUrl = Uri.UnescapeDataString(rawUrl);
                }

                // Searched anywhere in the header text, ignoring case; without it the request is
                // treated as having no body.
                var contentLengthPtr = header.IndexOf("Content-Length: ", StringComparison.OrdinalIgnoreCase);
                if (contentLengthPtr == -1)
                {
                    contentLength = 0;
                    headerParsed = true;
                    return true;
                }

                // 16 is the length of 'Content-Length: ', so the index lands on the first digit.
                contentLengthPtr += 16;
                var contentLengthEndPtr = header.IndexOf('\r', contentLengthPtr);
                if (contentLengthEndPtr == -1)
                    return false;

                var contentLengthString = header.Substring(contentLengthPtr, contentLengthEndPtr - contentLengthPtr);
                // Rejects a non-number, a negative length, or a request whose header and body
                // together would not fit the buffer, since the body is received into it in place.
                if (Int32.TryParse(contentLengthString, out contentLength) == false || contentLength < 0 || ((headerLength + contentLength) > buffer.Length))
                    return false;
                headerParsed = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes exactly contentLength bytes after the header as UTF-8; with no body, this gives
        /// an empty string.
        /// </summary>
        bool ParseBody()
        {
            try
            {
                body = UTF8.GetString(buffer, headerLength, contentLength);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Only the first caller closes the socket and sets Closed; later calls do nothing.
        /// </summary>
        public void Close()
        {
            if (Interlocked.CompareExchange(ref this.closing, 1, 0) == 0)
            {
                this.socket.Close();
                this.closed = true;
            }
        }

        /// <summary>
        /// Sends a status line from responseTable; a code not in the table throws from the lookup,
        /// before any try.
        /// </summary>
        public bool Response(int responseCode)
        {
            var bytes = responseTable[responseCode];
            return ResponseRawBytes(bytes);
        }

        /// <summary>
        /// Copies bytes to the start of the buffer and starts sending them; bytes longer than the
        /// buffer make the copy throw, and the method returns false. OnSend finishes the send and
        /// closes the connection.
        /// </summary>
        public bool ResponseRawBytes(byte[] bytes)
        {
            var pending = true;
            try
            {
                responseLength = bytes.Length;
                Buffer.BlockCopy(bytes, 0, this.buffer, 0, responseLength);
                args.SetBuffer(0, this.responseLength);
                pending = this.socket.SendAsync(this.args);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Set in finally, so the reply time is recorded even when starting the send
                // failed.
                responseTime = watch.ElapsedMilliseconds;
                if (pending == false)
                    this.OnSend(this.args);
            }
        }

        /// <summary>
        /// Sends the 200 status line followed directly by the text as UTF-8, with no
        /// Content-Length, so the client sees the body end when the connection closes. Text that
        /// does not fit after the status line makes GetBytes throw, and false is returned.
        /// </summary>
        public bool Response(string text)
        {
            var pending = true;
            try
            {
                Buffer.BlockCopy(response200, 0, this.buffer, 0, response200Length);
                responseLength = response200Length + Encoding.UTF8.GetBytes(text, 0, text.Length, this.buffer, response200Length);
                args.SetBuffer(0, this.responseLength);
                pending = this.socket.SendAsync(this.args);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                responseTime = watch.ElapsedMilliseconds;
                if (pending == false)
                    this.OnSend(this.args);
            }
        }

        /// <summary>
        /// Sends a 200 reply with Content-Length and Accept-Ranges headers followed by the raw
        /// bytes; if header plus data exceed the buffer, it returns false without sending.
        /// </summary>
        public bool ResponseBinary(byte[] binary)
        {
            var pending = true;
            try
            {
                var head = string.Format("HTTP/1.1 200 Ok\r\n" +
                    "Content-Length: {0}\r\n" +
                    "Accept-Ranges: bytes\r\n\r\n",
                    binary.Length);

                var headBytes = Encoding.UTF8.GetBytes(head);
                responseLength = headBytes.Length + binary.Length;
                if (responseLength > buffer.Length)
                    return false;

                Buffer.BlockCopy(headBytes, 0, this.buffer, 0, headBytes.Length);
                Buffer.BlockCopy(binary, 0, this.buffer, headBytes.Length, binary.Length);
                args.SetBuffer(0, this.responseLength);
                pending = this.socket.SendAsync(this.args);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                responseTime = watch.ElapsedMilliseconds;
                if (pending == false)
                    this.OnSend(this.args);
            }
        }

        /// <summary>
        /// Adds the bytes just sent and, after a partial send, resends from that offset; with 1000
        /// of 3000 bytes sent, bytes 1000 to 2999 go next. When everything is out, the connection
        /// is closed, so each connection carries one request.
        /// </summary>
        void OnSend(SocketAsyncEventArgs e)
        {
            if (e.BytesTransferred == 0 || e.SocketError != SocketError.Success)
            {
                Close();
            }
            else
            {
                this.sentBytes += e.BytesTransferred;
                if (this.sentBytes < this.responseLength)
                {
                    e.SetBuffer(this.sentBytes, this.responseLength - this.sentBytes);
                    var pending = true;
                    try
                    {
                        pending = this.socket.SendAsync(e);
                    }
                    catch (Exception)
                    {
                        Close();
                    }
                    finally
                    {
                        if (pending == false)
                            OnSend(e);
                    }
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Disposes the socket without setting Closed. The pending receive then completes with an
        /// error, and OnReceive calls Close, which sets Closed so the server can recycle the
        /// client.
        /// </summary>
        internal void Timeout()
        {
            socket.Dispose();
        }
    }
}
