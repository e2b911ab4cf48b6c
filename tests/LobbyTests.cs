/*
 * Exercises the lobby server end to end over loopback TCP. Each test starts a TcpServer on its own
 * port and working folder, then drives it with line-based Cli clients. It checks the reply lines,
 * the log files the server writes and what the server prints to the console. Replies come back in
 * order, so a test often waits on a ping reply to know that earlier lines were handled before it
 * reads a log. One test launches the real program with dotnet run, and one loads the server
 * assembly into a separate load context to drive local mode through callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Threading;
using Xunit;
using gamelink;

// TcpServer's statics and the working folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gamelink.tests
{
    /// <summary>
    /// A line-oriented test client. Each read blocks until a whole line arrives, and throws an
    /// IOException once ReceiveTimeout runs out.
    /// </summary>
    class Cli : IDisposable
    {
        TcpClient tcp;
        StreamReader reader;
        StreamWriter writer;

        public Cli(int port, int timeout = 5000)
        {
            // Retries the connect every 100 ms because a server started on another thread or
            // process may not be listening yet; it rethrows after more than 600 failed tries,
            // roughly a minute.
            for (int i = 0; tcp == null; i++)
            {
                try { tcp = new TcpClient("127.0.0.1", port); }
                catch (SocketException) { if (i > 600) throw; Thread.Sleep(100); }
            }
            tcp.ReceiveTimeout = timeout;
            reader = new StreamReader(tcp.GetStream());
            // AutoFlush sends each line at once; without it, ask would wait for a reply to a
            // request still sitting in the buffer.
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
        }

        public void say(String line) { writer.WriteLine(line); }
        public String read() { return reader.ReadLine(); }
        /// <summary>
        /// Pairs a request with the next line received, so it only matches when no relayed line is
        /// already waiting ahead of the reply.
        /// </summary>
        public String ask(String line) { say(line); return read(); }
        public void Dispose() { tcp.Close(); }
    }

    public class LobbyTests
    {
        // A server as Main sets one up, in a folder of its own
        static TcpServer start(int port)
        {
            // SetCurrentDirectory is process-wide, and the server's gamelink.log and lobby_N.log
            // land here, so read_log finds them by bare name.
            String dir = Path.Combine(Path.GetTempPath(), "gamelink_test_" + port);
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            var s = new TcpServer(port, true, "gamelink.log", false, null, null);
            // A background thread keeps the never-stopped server from holding the test process
            // open.
            new Thread(s.run) { IsBackground = true }.Start();
            return s;
        }

        static String read_log(String name)
        {
            // FileShare.ReadWrite lets the log be read while the server still has it open for
            // writing.
            using (var f = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(f).ReadToEnd();
        }

        static String console_of(Action a)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            // Synchronized because server threads may write at the same moment; the finally
            // restores the old writer even if the action throws.
            Console.SetOut(TextWriter.Synchronized(sw));
            try { a(); } finally { Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void start_answers_ping_on_both_ports()
        {
            String root = AppContext.BaseDirectory;
            // Walks up from the test output folder until src/gamelink.csproj is found.
            while (!File.Exists(Path.Combine(root, "src", "gamelink.csproj")))
                root = Path.GetDirectoryName(root);
            Directory.CreateDirectory("/gamelink");
            var p = Process.Start(new ProcessStartInfo("dotnet", "run --project src") { WorkingDirectory = root, RedirectStandardOutput = true });
            try
            {
                // Cli keeps retrying until the program listens; a is closed before b connects, so
                // each port reports one user. Kill(true) also ends the child process that dotnet
                // run starts.
                using (var a = new Cli(TcpServer.DEFAULT_PORT)) Assert.StartsWith("ok total 1 ", a.ask("ping"));
                using (var b = new Cli(TcpServer.DEFAULT_PORT + 1)) Assert.StartsWith("ok total 1 ", b.ask("ping"));
            }
            finally { p.Kill(true); }
        }

        [Fact]
        public void login_echo_join_reply()
        {
            start(27301);
            using var a = new Cli(27301);
            Assert.Equal("ok login: worked", a.ask("login"));
            Assert.Equal("echo back", a.ask("echo"));
            Assert.Equal("ok join: FATAL ERROR", a.ask("join"));
        }

        [Fact]
        public void ping_reports_total_current_lobby_and_own_lobby()
        {
            start(27302);
            using var b = new Cli(27302); // accepted before a's reply comes
            using var a = new Cli(27302);
            Assert.Equal("ok lobby: joined something", a.ask("lobby 6"));
            // total counts both connections, lobby is the lobby new connections are sent to, and
            // lid is a's own lobby after joining 6.
            Assert.Equal("ok total 2 lobby 1 speed 0 lid 6", a.ask("ping"));
        }

        [Fact]
        public void player_numbers_and_lobby_limit()
        {
            start(27303);
            var cls = new Cli[13];
            // Twelve players fill lobby 1 with pids 1 to 12, and each player command answers with
            // two lines. The thirteenth goes to lobby 2 and numbering restarts at pid 1.
            for (int i = 0; i < 12; i++)
            {
                cls[i] = new Cli(27303);
                Assert.Equal("pid " + (i + 1), cls[i].ask("player p" + i));
                Assert.Equal("lid 1", cls[i].read());
            }
            cls[12] = new Cli(27303);
            Assert.Equal("pid 1", cls[12].ask("player late"));
            Assert.Equal("lid 2", cls[12].read());
            foreach (var c in cls) c.Dispose();
        }

        [Fact]
        public void newlobby_sends_next_connection_to_next_lobby()
        {
            start(27304);
            using var a = new Cli(27304);
            Assert.Equal("lid 1", a.ask("getlobby"));
            // newlobby gets no reply and does not move a; only the next connection, b, lands in
            // lobby 2.
            a.say("newlobby");
            Assert.Equal("lid 1", a.ask("getlobby"));
            using var b = new Cli(27304);
            Assert.Equal("lid 2", b.ask("getlobby"));
        }

        [Fact]
        public void lobby_joins_or_creates_and_refuses_bad_ids()
        {
            start(27305);
            using var a = new Cli(27305);
            Assert.Equal("ok lobby: joined something", a.ask("lobby 4 ann"));
            Assert.EndsWith(" lid 4", a.ask("ping"));
            // A missing or non-numeric id is refused, and the following ping shows a still in
            // lobby 4.
            Assert.Equal("err lobby failed, lobby not found", a.ask("lobby"));
            Assert.Equal("err lobby failed, lobby not found", a.ask("lobby x"));
            Assert.EndsWith(" lid 4", a.ask("ping"));
        }

        [Fact]
        public void send_reaches_the_rest_of_the_lobby_only()
        {
            start(27306);
            using var a = new Cli(27306);
            using var b = new Cli(27306);
            using var other = new Cli(27306);
            a.ask("lobby 3 ann");
            b.ask("lobby 3 bob");
            // The sender gets no echo, so b's next line is its ping reply. a gets the relayed line
            // ahead of its own ping reply, and other, in lobby 1, gets nothing.
            b.say("send hi all");
            Assert.StartsWith("ok total", b.ask("ping"));
            Assert.Equal("send hi all", a.ask("ping"));
            Assert.StartsWith("ok total", a.read());
            Assert.StartsWith("ok total", other.ask("ping"));
            Assert.Contains("send_all: bob 0 [send hi all] lid=3", read_log("lobby_3.log"));
            // Joins and leaves while b's lines are relayed in lobby 3
            new Thread(() => { try { while (true) b.say("send x"); } catch (Exception) { } }) { IsBackground = true }.Start();
            // Passes if every toggle between lobbies 3 and 4 gets its reply within the timeout
            // while relays run.
            for (int i = 0; i < 2000; i++) { other.ask("lobby 3"); other.ask("lobby 4"); }
        }

        [Fact]
        public void crash_is_logged_and_not_mailed_twice()
        {
            start(27307);
            using var a = new Cli(27307);
            String output = console_of(() =>
            {
                // The C# literal sends a backslash and an n, and the logged text has a real line
                // break. The second crash should hit the resend throttle, and the ping makes sure
                // both crashes are handled before the console is restored.
                a.say("crash a\\nb");
                a.say("crash again");
                a.ask("ping");
            });
            Assert.Contains("crash report crash a\nb", read_log("gamelink.log"));
            Assert.Contains("Too soon to resend email lastcrash=", output);
        }

        [Fact]
        public void minute_tasks_logs_a_row_and_prunes_empty_lobbies()
        {
            var s = start(27308);
            using var a = new Cli(27308);
            a.say("newlobby");
            a.ask("lobby 5");  // lobby 1 is left empty, lobby 2 is current
            s.minute_tasks();
            String[] rows = read_log("gamelink.log").Trim().Split('\n');
            String[] row = rows[rows.Length - 1].Split(',');
            // The range 2..4 takes columns 2 and 3 of the last CSV row.
            Assert.Equal(new[] { "1", "2" }, row[2..4]); // 1 user, lobbies 2 and 5
            // New lobbies while the minute tasks go through them
            var t = new Thread(() => { try { for (int i = 0; i < 100000; i++) a.say("newlobby"); a.ask("ping"); } catch (Exception) { } });
            t.Start();
            // Runs the minute tasks over and over while lobbies are created, and captures the
            // console to keep it quiet; the test fails if either side throws.
            console_of(() => { while (t.IsAlive) s.minute_tasks(); });
        }

        [Fact]
        public void minute_tasks_mails_when_outside_users_come()
        {
            var s = start(27309);
            using var a = new Cli(27309);
            a.ask("ping");
            String output = console_of(s.minute_tasks);
            // Either message passes, sent or throttled.
            Assert.Matches("Sending email|Too soon to resend email last=", output);
        }

        [Fact]
        public void garbage_gets_no_reply_and_is_logged()
        {
            start(27310);
            using var a = new Cli(27310);
            a.say("junk line");
            // A ping reply as the very next line shows the garbage line got no answer.
            Assert.StartsWith("ok total", a.ask("ping"));
            Assert.Contains("We got garbage [junk line]", read_log("gamelink.log"));
        }

        [Fact]
        public void close_ends_the_connection()
        {
            start(27311);
            using var a = new Cli(27311);
            using var b = new Cli(27311);
            Assert.StartsWith("ok total 2 ", b.ask("ping"));
            a.say("close");
            // ReadLine returns null once the server closes the stream, and b's ping then counts
            // one user.
            Assert.Null(a.read());
            Assert.StartsWith("ok total 1 ", b.ask("ping"));
        }

        [Fact]
        public void quiet_client_gets_relayed_line_after_read_timeout()
        {
            start(27312);
            // The 40 s receive timeout lets a sit idle until the relay arrives. The log check
            // requires the server to deliver it without logging an io Exception.
            using var a = new Cli(27312, 40000);
            using var b = new Cli(27312);
            a.ask("lobby 9 ann");
            b.ask("lobby 9 bob");
            b.say("send hello quiet ann");
            Assert.Equal("send hello quiet ann", a.read());
            Assert.StartsWith("ok total", a.ask("ping"));
            Assert.DoesNotContain("io Exception", read_log("gamelink.log"));
        }

        // Local mode sets the static islocal, so it runs in a load context of its own
        [Fact]
        public void local_mode_takes_lines_from_getbf_and_replies_to_sendbf()
        {
            var input = new ConcurrentQueue<String>(new[] { "login\n", "ping\n" });
            var replies = new BlockingCollection<String>();
            // Once the queue is empty, getbf returns an empty string.
            Func<String> getbf = () => input.TryDequeue(out var l) ? l : "";
            Action<String> sendbf = replies.Add;
            // A separate load context gives this copy of TcpServer its own statics, so islocal
            // stays out of the other tests.
            var asm = new AssemblyLoadContext("local").LoadFromAssemblyPath(typeof(TcpServer).Assembly.Location);
            var type = asm.GetType("gamelink.TcpServer");
            var s = Activator.CreateInstance(type, 0, false, null, true, getbf, sendbf);
            // Reflection is needed because the type comes from the other load context.
            type.GetMethod("detach").Invoke(s, null);
            Assert.True(replies.TryTake(out var r1, 5000));
            // In local mode, replies are handed to sendbf with a trailing CRLF.
            Assert.Equal("ok login: worked\r\n", r1);
            Assert.True(replies.TryTake(out var r2, 5000));
            Assert.Equal("ok total 1 lobby 1 speed 0 lid 1\r\n", r2);
        }
    }
}
