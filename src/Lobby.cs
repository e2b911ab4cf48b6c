/*
 * Runs a line-based TCP relay that groups connected clients into numbered lobbies and forwards
 * each line starting with "send" to every other client in the same lobby. An accept loop places
 * each new Client in the current lobby and gives it its own thread. That thread reads lines,
 * dispatches them through process_cmd, then writes out whatever text was queued in the client's
 * tosend buffer. A background thread prunes empty lobbies once a minute, prints and logs traffic
 * counters, and may send a notice email. The lobbies list, each Lobby and each Client serve as
 * locks shared across these threads, and a local mode swaps the socket for supplied read and write
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Linq;
using System.Net.Mail;

namespace gamelink
{
    /// <summary>
    /// A group of clients that receive each other's relayed lines; the Lobby object itself is
    /// locked around changes to its client list.
    /// </summary>
    class Lobby
    {
        public int pid; // Current player #
        public int lobbyid;
        /// <summary>
        /// Read and changed from the accept loop and from client threads.
        /// </summary>
        public List<Client> clientlist = new List<Client>();
        public Lobby(int x) { lobbyid = x; }
    }

    /// <summary>
    /// Per-connection state shared between its handler thread and any thread relaying to it; the
    /// Client object is the lock for tosend.
    /// </summary>
    class Client
    {
        public TcpClient tcp;
        /// <summary>
        /// Outgoing text that send_chan builds up as CRLF-terminated lines and the handler drains
        /// after each read or timeout.
        /// </summary>
        public String tosend;
        public Lobby lobby;
        public String username;
        /// <summary>
        /// Names this client's log file lobby_&lt;lid&gt;.log; stays 0 until a player or lobby
        /// command sets it.
        /// </summary>
        public int lid; // Lobby id
        public int pid; // Player id
        /// <summary>
        /// Set by the close command; the handler loop checks it before each read and then ends the
        /// connection.
        /// </summary>
        public bool closenow;
        /// <summary>
        /// Time in gettime seconds of the last command processed.
        /// </summary>
        public float lastmsg;
        /// <summary>
        /// The TcpClient is null in local mode.
        /// </summary>
        public Client(TcpClient t, Lobby lobby) { tcp = t; tosend = ""; this.lobby = lobby; }
    }

    class TcpServer
    {
        // You generally want to open a port that is outside of the
        // reserved/service system port range (1-1024) and outside of the popular
        // alternate port ranges (8000-8099).
        public static int DEFAULT_PORT = 27222;
        /// <summary>
        /// Stays null in local mode, where no listener is opened.
        /// </summary>
        TcpListener _server;
        bool _isRunning;
        List<Lobby> lobbies = new List<Lobby>();
        /// <summary>
        /// Lobby that newly accepted clients join and whose counter hands out player numbers;
        /// new_lobby replaces it, and prune_lobbies never removes it.
        /// </summary>
        Lobby current;
        /// <summary>
        /// Raised by one for each player command and halved each minute, so it acts as a decaying
        /// join count, reported as con/min.
        /// </summary>
        float curspeed;
        /// <summary>
        /// Characters counted in both directions, plus line and command counts; minute_tasks resets
        /// all three.
        /// </summary>
        int curk;
        int curmsg;
        int curn;
        static int LOBBYLIMIT = 12;
        int port;
        string logfile;
        StreamWriter fs;
        /// <summary>
        /// Static, so it is shared by every TcpServer in the process, and the most recent
        /// constructor call sets it.
        /// </summary>
        static bool ismainserver = false;
        DateTime timelast = DateTime.MinValue;
        /// <summary>
        /// Read only by getport, which checks its low bit.
        /// </summary>
        static int mainversion = 0;
        /// <summary>
        /// In local mode, returns the next chunk of input text; an empty string means nothing is
        /// ready yet.
        /// </summary>
        Func<string> getbf;
        Action<string> sendbf;
        /// <summary>
        /// Input text fetched from getbf but not yet returned as a line.
        /// </summary>
        string inque = "";
        static bool islocal = false;
        Thread runthread;

        /// <summary>
        /// Takes the lobbies lock, then each lobby's lock, the same order the other lobby walkers
        /// use.
        /// </summary>
        public int total_users()
        {
            int c = 0;
            lock (lobbies)
            {
                foreach (var l in lobbies)
                {
                    lock (l)
                    {
                        c += l.clientlist.Count();
                    }
                }
            }
            return c;
        }


        /* Return users which are not my domain */
        public int total_others()
        {
            int c = 0;
            lock (lobbies)
            {
                foreach (var l in lobbies)
                {
                    lock (l)
                    {
                        foreach (var cl in l.clientlist)
                        {
                            String where = "";
                            // Clients with no socket (local mode) get an empty address and are
                            // counted.
                            if (cl.tcp != null)
                                where = ((IPEndPoint)cl.tcp.Client.RemoteEndPoint).Address.ToString();
                            // Clients from the one excluded address are left out; every other
                            // address adds one.
                            if (where != "203.0.113.10") c++;
                        }
                    }
                }
            }

            return c;
        }


        /// <summary>
        /// A port of 0 selects DEFAULT_PORT. Nothing is opened here; run or detach starts the
        /// server.
        /// </summary>
        public TcpServer(int port, bool ismain, string logfile, bool xislocal, Func<string> getbf, Action<string> sendbf)
        {
            this.getbf = getbf;
            this.sendbf = sendbf;
            islocal = xislocal;
            if (port == 0) port = DEFAULT_PORT;
            this.port = port;
            ismainserver = ismain;
            this.logfile = logfile;
        }

        /// <summary>
        /// Runs the server on a new thread so the caller returns; run itself blocks in LoopClients.
        /// </summary>
        public void detach()
        {
            runthread = new Thread(new ThreadStart(run));
            runthread.Start();
        }

        /// <summary>
        /// Overwrites any earlier log and writes a six-column CSV header matching the row
        /// minute_tasks writes. Outside local mode, log locks fs, so this has to run first.
        /// </summary>
        public void log_open()
        {
            if (islocal) return;
            fs = new StreamWriter(logfile, false, UnicodeEncoding.UTF8);
            lock (fs)
            {
                fs.WriteLine("{0},{1},{2},{3},{4},{5}", "DATE", "Online", "Lobby", "Speed", "Msg/s", "k/s");
            }
        }

        /// <summary>
        /// Example: a mainversion of 0 has its low bit clear and returns DEFAULT_PORT; any odd
        /// value returns DEFAULT_PORT + 1.
        /// </summary>
        public static int getport()
        {
            int port = DEFAULT_PORT;
            if ((mainversion & 1) == 1) port = DEFAULT_PORT + 1;
            return port;
        }

        /// <summary>
        /// Start-up order: clear old lobby logs, start the listener and CSV log, make lobby 1
        /// current, start the minute thread, then block accepting clients.
        /// </summary>
        public void run()
        {
            if (!islocal)
            {
                var di = new System.IO.DirectoryInfo("./");
                // Removes the per-lobby files that logit appends to in the working directory.
                foreach (var file in di.EnumerateFiles("lobby_*.log"))
                {
                    file.Delete();
                }
            }
            if (ismainserver) Console.WriteLine("Listening on {0}", port);
            if (!islocal)
            {
                _server = new TcpListener(IPAddress.Any, port);
                _server.Start();
            }
            if (!islocal) log_open();
            _isRunning = true;
            // lid starts at 1, so the first lobby is 1 and lid becomes 2.
            current = new Lobby(lid++);
            lobbies.Add(current);
            Thread t1 = new Thread(new ThreadStart(minute_thread));
            t1.Start();
            LoopClients();
        }

        /// <summary>
        /// Drops every lobby other than current that has no clients; removal waits until after the
        /// walk because a List cannot change while it is enumerated.
        /// </summary>
        public void prune_lobbies()
        {
            // Prune old lobbies
            List<Lobby> removethese = new List<Lobby>();
            int totalcli = 0;

            lock (lobbies)
            {
                foreach (var l in lobbies)
                {
                    if (l == current) continue; // Current lobby we cant remove

                    lock (l)
                    {
                        if (l.clientlist.Count() == 0)
                        {
                            removethese.Add(l);
                        }
                        totalcli += l.clientlist.Count();
                    }
                }
                foreach (var t in removethese)
                    lobbies.Remove(t);
            }

        }

        // Returns a seconds value
        float gettime()
        {
            // Example: a TickCount64 of 90500 milliseconds gives 90.5 seconds.
            return Environment.TickCount64 / 1000f;
        }
        /// <summary>
        /// Count of non-excluded clients at the previous minute check; a rise triggers a notice
        /// email.
        /// </summary>
        static int last_tot = 0;
        /// <summary>
        /// Deadlines in gettime seconds before which another notice or crash email is refused.
        /// </summary>
        static float last_report = 0;
        static float last_crash = 0;

        // Report by email - but not to often to spam!
        public void report_user(String bodymsg)
        {
            if (bodymsg.Length > 0)
                logfmt("crash report {0}", bodymsg);
            if (last_report > gettime() && bodymsg.Length == 0)
            {
                Console.WriteLine("Too soon to resend email last={0} time={1}", last_report, gettime());
                return;
            }
            if (last_crash > gettime() && bodymsg.Length != 0)
            {
                Console.WriteLine("Too soon to resend email lastcrash={0} time={1}", last_crash, gettime());
                return;
            }
            last_report = gettime() + 10800; // 10800 = 3 hrs
            Console.WriteLine("Sending email {0} {1}", last_report, gettime());

            try
            {
                // Sends through an SMTP server on the local host with fixed credentials.
                SmtpClient smtpClient = new SmtpClient("localhost");
                smtpClient.UseDefaultCredentials = false;
                NetworkCredential loginInfo = new NetworkCredential("SMTP_USER", "SMTP_PASSWORD");
                smtpClient.Credentials = loginInfo;

                System.Net.Mail.MailAddress from = new System.Net.Mail.MailAddress("admin@alerts.example", "Admin");
                System.Net.Mail.MailAddress to = new System.Net.Mail.MailAddress("admin@ops.example", "Server Admin");
                System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage(from, to);
                message.Subject = "User connected to gamelink";
                if (bodymsg.Length > 0)
                {
                    message.Subject = "ekr crash report";
                    // Sets a separate five-minute deadline for further crash reports.
                    last_crash = gettime() + (60 * 5); // Only 1 report per 5 minutes for crash messages
                }
                message.SubjectEncoding = System.Text.Encoding.UTF8;
                String x = "";
                lock (lobbies)
                {
                    foreach (var l in lobbies)
                    {
                        lock (l)
                        {
                            x += string.Format("Game {0} Users {1}<br>\n", l.lobbyid, l.clientlist.Count());
                        }
                    }
                }
                // Lists each lobby's user count, then the body, which comes from a client's crash
                // line and is therefore HTML-encoded.
                message.Body = x + WebUtility.HtmlEncode(bodymsg);
                message.BodyEncoding = System.Text.Encoding.UTF8;
                message.IsBodyHtml = true;
                smtpClient.Send(message);
            }
            catch (SmtpException e) { logfmt("Could not send email {0}", e.Message); }
            catch (Exception e) { logfmt("Could not send email {0}", e.Message); }
        }

        public void logfmt(String text, params object[] args)
        {
            log(String.Format(text, args));
        }

        /// <summary>
        /// Halves before each run. Example: 8 joins during one minute show as 4 at the next report,
        /// then 2, then 1.
        /// </summary>
        public void minute_thread()
        {
            while (true)
            {
                curspeed = curspeed * 0.5f;
                minute_tasks();
                Thread.Sleep(60000);
            }
        }

        public void minute_tasks()
        {
            int nLobbies = 0;
            prune_lobbies();
            int totalcurrent = 0;

            int total_not_mine = total_others(); // Not the web forum
            Console.WriteLine("Total others {0} was {1} ", total_not_mine, last_tot);
            // Only a rise sends mail; a steady or falling count just updates last_tot.
            if (total_not_mine > last_tot) report_user("");
            last_tot = total_not_mine;

            lock (lobbies)
            {
                nLobbies = lobbies.Count();
            }

            lock (lobbies)
            {
                foreach (var l in lobbies)
                {
                    lock (l)
                    {
                        Console.WriteLine("Game {0} Users {1}", l.lobbyid, l.clientlist.Count());
                    }
                }
            }


            lock (current)
            {
                totalcurrent = current.clientlist.Count();
            }

            int totalusers = total_users();
            // Uses integer division. Example: curk of 120000 gives k/sec 120000/60/1000 = 2.
            // msgsize divides by curn + 1, so a quiet minute with zero lines does not divide by
            // zero.
            Console.WriteLine("Total users={0}  active games={1} con/min={2:0.00} msg/sec={3} k/sec={4} lobby={5} msgsize={6}", totalusers, nLobbies, curspeed, curmsg / 60, curk / 60 / 1000, totalcurrent, curk / (curn + 1));

            logfmt("{0},{1},{2},{3},{4},{5}", DateTime.Now.ToString(), totalusers, nLobbies, curspeed, curmsg / 60, curk / 60);
            // Restarts the per-minute counters after they are printed and logged.
            curmsg = curk = curn = 0;
        }

        /// <summary>
        /// In local mode one pseudo-client is served on this thread, and a fresh one replaces it
        /// when it closes; neither loop returns.
        /// </summary>
        public void LoopClients()
        {
            if (islocal)
            {
                while (true)
                {
                    Client x = new Client(null, current);

                    lock (current)
                    {
                        current.clientlist.Add(x);
                    }
                    HandleClientLocal(x);
                }

            }
            while (_isRunning)
            {
                // wait for client connection
                TcpClient newClient = _server.AcceptTcpClient();

                // client found.
                // create a thread to handle communication
                Thread t = new Thread(new ParameterizedThreadStart(HandleClient));
                // The client is in the current lobby's list before its thread starts, so relays
                // can reach it immediately.
                Client client = new Client(newClient, current);
                lock (client.lobby)
                {
                    client.lobby.clientlist.Add(client);
                }
                t.Start(client);
            }
        }

        /// <summary>
        /// Queues the whole line, including its send keyword, for every other client in the
        /// sender's lobby; the sender gets nothing back. The lobby lock keeps the list steady while
        /// send_chan takes each client's lock.
        /// </summary>
        private void send_all(Client c, String data)
        {
            Lobby lobby = c.lobby;
            int numsent = 0;
            logit(c, "send_all: {0} {1} [{2}] lid={3}", c.username, c.pid, data, c.lid);
            lock (lobby)
            {
                foreach (var cl in lobby.clientlist)
                {
                    try
                    {
                        if (cl != c)
                        {
                            send_chan(cl, data);
                        }
                        numsent++;
                    }
                    catch (Exception e) { logit(c, "Sendall error: {0}", e.Message); }
                }
            }
        }

        /// <summary>
        /// Counts the line toward traffic, then appends only while the buffer is under 50000
        /// characters. Example: a buffer at 49990 still takes one more line of any length; at 50000
        /// it takes none until the handler drains it.
        /// </summary>
        private void send_chan(Client c, String data)
        {
            Interlocked.Add(ref curk, data.Length);
            Interlocked.Increment(ref curn);
            lock (c)
            {
                if (c.tosend.Length < 50000)
                    c.tosend += data + "\r\n";
            }
        }

        /// <summary>
        /// Moves the client to the lobby with the given id, creating one if none exists, and
        /// returns true either way. Example: with lid at 5, joining id 9 creates lobby 9 and sets
        /// lid to 10, so new_lobby never reuses that id.
        /// </summary>
        private bool set_lobby(Client c, int id)
        {
            lock (lobbies)
            {
                foreach (var l in lobbies)
                {
                    logit(c, "Looking for right lobby id={0} lobbyid={1} pid={2}", id, l.lobbyid, l.pid);
                    if (l.lobbyid == id)
                    {
                        // Locks the old lobby and the target lobby while the client moves between
                        // their lists.
                        lock (c.lobby) lock (l)
                        {
                            c.lid = id;
                            c.lobby.clientlist.Remove(c);
                            c.lobby = l;
                            c.lobby.clientlist.Add(c);
                            logit(c, "Assigned this client the the lobby in question..");
                            foreach (var l2 in c.lobby.clientlist)
                                logit(c, "Clients: {0}", l2.username);
                            return true;
                        }
                    }
                }
                Lobby newone = new Lobby(id);
                lobbies.Add(newone);
                if (id >= lid) lid = id + 1;
                c.lid = id;
                lock (c.lobby) c.lobby.clientlist.Remove(c);
                c.lobby = newone;
                c.lobby.clientlist.Add(c);
                logit(c, "Assigned this client the the lobby in question and created it. {0}", id);
                foreach (var l2 in c.lobby.clientlist)
                    logit(c, "Clients: {0}", l2.username);
                return true;
            }
        }

        // Process a message sent to us and decide what to do with it
        private void process_cmd(Client c, String data)
        {
            c.lastmsg = gettime();
            Lobby lobby = c.lobby;
            char[] delim = { ' ', '\r', '\n' };

            if (data == null) return;
            String[] args = data.Split(delim);
            if (args.Length < 1) return;
            String cmd = args[0];
            Interlocked.Increment(ref curmsg);
            Interlocked.Add(ref curk, data.Length);
            Interlocked.Increment(ref curn);
            if (cmd == "login")
            {
                send_chan(c, "ok login: worked");
            }
            else if (cmd == "crash")
            {
                // Turns literal backslash-n pairs into real line breaks before logging and
                // emailing.
                String msg = data.Replace("\\n", "\n");
                Console.WriteLine("{0}", msg);
                logit(c, "Crash {0}", msg);
                report_user(msg);
            }
            else if (cmd == "close")
                c.closenow = true;
            else if (cmd == "echo")
            {
                send_chan(c, "echo back");
            }
            else if (cmd == "ping")
            {
                int totusers;
                lock (current)
                {
                    totusers = current.clientlist.Count();
                }
                // Reports all users, the size of the current lobby (which may differ from the
                // caller's), curspeed, and the caller's lobby id.
                send_chan(c, String.Format("ok total {0} lobby {1} speed {2} lid {3}", total_users(), totusers, curspeed, lobby.lobbyid));
            }
            else if (cmd == "player")
            {
                // Get the next available number
                int assignednum;
                lock (lobbies)
                {
                    // Numbers come from current's counter under the lobbies lock, so two threads
                    // never get the same number.
                    assignednum = ++current.pid;
                    curspeed++;
                }

                // If the lobby is above a certain limit, move to a new one (this will not move us)
                if (lobby.clientlist.Count >= LOBBYLIMIT)
                    new_lobby();

                // The caller keeps its lobby even when that lobby reached LOBBYLIMIT and a new one
                // was made; only later arrivals land in the new one. The reply is two lines, the
                // player number and then the lobby id.
                send_chan(c, String.Format("pid {0}", assignednum));
                // Put the lobby id in the message      
                send_chan(c, String.Format("lid {0}", lobby.lobbyid));
                if (args.Length > 1)
                    c.username = args[1];
                c.pid = assignednum;
                c.lid = lobby.lobbyid;
            }
            else if (cmd == "getlobby")
            {
                send_chan(c, String.Format("lid {0}", lobby.lobbyid));
            }
            else if (cmd == "newlobby")
            {
                new_lobby();
            }
            else if (cmd == "lobby")
            {
                int id;
                // A missing or non-numeric id reports failure; any numeric id succeeds by joining
                // or creating that lobby.
                if (args.Length > 1 && int.TryParse(args[1], out id) && set_lobby(c, id)) send_chan(c, "ok lobby: joined something"); else send_chan(c, "err lobby failed, lobby not found");
                // An optional third word sets the username.
                if (args.Length > 2)
                    c.username = args[2];
                log(String.Format("Username was set to {0}", c.username));
            }
            else if (cmd == "join")
            {
                send_chan(c, "ok join: FATAL ERROR");
            }
            else if (cmd.StartsWith("send"))
            {
                // Any command beginning with send is relayed whole, whatever follows the prefix.
                send_all(c, data);
            }
            else
            {
                log(String.Format("We got garbage [{0}]", data));
            }
        }
        /// <summary>
        /// Next id for new_lobby; set_lobby raises it above any id a client picks.
        /// </summary>
        int lid = 1; // Currently increasing lobby id

        /// <summary>
        /// Makes a fresh lobby current; existing members stay where they are.
        /// </summary>
        public void new_lobby()
        {
            lock (lobbies)
            {
                current = new Lobby(lid++);
                lobbies.Add(current);
            }
        }

        /// <summary>
        /// Flushes after each line so the file stays current; does nothing in local mode.
        /// </summary>
        public void log(String str)
        {
            if (!islocal)
            {
                lock (fs)
                {
                    fs.WriteLine("{0},{1}", DateTime.Now.ToString(), str);
                    fs.Flush();
                }
            }
        }

        /// <summary>
        /// Opens, appends to and closes the lobby's own file on every call, and swallows any I/O
        /// error so logging never ends a client thread.
        /// </summary>
        public static void logit(Client c, String text, params object[] args)
        {
            if (islocal) return;
            // AddHours(0) leaves the time unchanged, and hh is the 12-hour clock.
            DateTime theTime = DateTime.Now.AddHours(0);
            String filename = String.Format("lobby_{0}.log", c.lid);
            try
            {
                using (StreamWriter writer = File.AppendText(filename))
                {
                    writer.Write(String.Format("{0} ", theTime.ToString("hh:mm:ss.fff")));
                    writer.WriteLine(String.Format(text, args));
                }
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Refills inque from getbf when it is empty, polling every 10 ms, then returns the text
        /// before the first CR or LF and keeps the rest. Example: "ping\nplayer\n" returns "ping"
        /// and leaves "player\n".
        /// </summary>
        private String local_getline()
        {
            while (true)
            {
                if (inque.Length == 0)
                    inque = getbf();
                if (inque.Length == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }

                int iend = inque.IndexOfAny("\r\n".ToArray());
                String line = inque.Substring(0, iend);
                inque = inque.Substring(iend + 1);
                // Parse the data and always process 1 command

                return line;
            }
        }

        /// <summary>
        /// Same read, process and flush cycle as HandleClient, over getbf and sendbf with no
        /// timeout; on exit the client leaves its lobby.
        /// </summary>
        public void HandleClientLocal(object obj)
        {
            Client c = (Client)obj;
            while (!c.closenow)
            {
                String dataFromClient;
                dataFromClient = local_getline();
                // Now process data from client
                process_cmd(c, dataFromClient);

                // Did this cause some data to be sent back to the client?
                try
                {
                    lock (c)
                    {
                        if (c.tosend.Length > 0)
                        {
                            sendbf(c.tosend);
                        }
                        // Clears the buffer after the flush.
                        c.tosend = "";
                    }
                }
                catch (Exception e)
                {
                    log(String.Format("send Exception {0}", e.Message));
                    break;
                }
            }
            lock (c.lobby)
            {
                c.lobby.clientlist.Remove(c);
            }
            c.lobby = null;
        }
        /// <summary>
        /// Reads one line at a time with a 30-second timeout. A timeout is not an error; it lets
        /// the loop flush queued relay text, so an idle client gets others' lines within that
        /// interval.
        /// </summary>
        public void HandleClient(object obj)
        {
            Client c = (Client)obj;
            TcpClient tcpClient = c.tcp;

            // Sends each flushed buffer right away instead of batching small writes.
            tcpClient.NoDelay = true;
            tcpClient.ReceiveTimeout = 30000;
            StreamWriter writer = new StreamWriter(tcpClient.GetStream(), Encoding.ASCII);
            StreamReader reader = new StreamReader(tcpClient.GetStream(), Encoding.ASCII);
            bool run_looper = true;
            String dataFromClient = null;

            while (run_looper && !c.closenow)
            {
                bool timedout = false;
                try
                {
                    dataFromClient = null;
                    dataFromClient = reader.ReadLine();
                }
                catch (IOException e)
                {
                    // Only a socket timeout continues the loop; any other I/O failure ends the
                    // connection.
                    if ((e.InnerException as SocketException)?.SocketErrorCode != SocketError.TimedOut)
                    {
                        log(String.Format("io Exception {0}", e.Message));
                        break;
                    }
                    timedout = true;
                }
                catch (Exception e)
                {
                    log(String.Format("other Exception {0}", e.Message));
                    break;
                }
                if (!timedout)
                {
                    // A null line means the peer closed the stream.
                    if (dataFromClient == null)
                    {
                        break;
                    }
                    // Now process data from client
                    process_cmd(c, dataFromClient);
                }

                // Did this cause some data to be sent back to the client?
                try
                {
                    lock (c)
                    {
                        if (c.tosend.Length > 0)
                        {
                            writer.Write(c.tosend);
                            writer.Flush();
                        }
                        c.tosend = "";
                    }
                }
                catch (Exception e)
                {
                    log(String.Format("send Exception {0}", e.Message));
                    break;
                }

            }
            // Leaves whichever lobby the client ended in so relays stop reaching it, then closes
            // the socket.
            lock (c.lobby)
            {
                c.lobby.clientlist.Remove(c);
            }
            c.lobby = null;
            tcpClient.Close();
        }
    }

    class gamelink
    {
        /// <summary>
        /// Works from a fixed directory, so both servers write their logs there and share the
        /// lobby_*.log names. A second server on DEFAULT_PORT + 1 runs on another thread, and the
        /// first runs on DEFAULT_PORT on this one.
        /// </summary>
        static void Main(string[] args)
        {
            Directory.SetCurrentDirectory("/gamelink");
            var my_server = new Thread(new ThreadStart(other_server));
            my_server.Start();
            TcpServer s = new TcpServer(0, true, "gamelink.log", false, null, null);
            s.run();
        }

        static void other_server()
        {
            TcpServer s = new TcpServer(TcpServer.DEFAULT_PORT + 1, true, "gamelink2.log", false, null, null);
            s.run();
        }
    }
}
