/*
 * Runs the built bot and the grid program as separate dotnet processes and checks them end to end.
 * Each test writes Convey.config, feeds the grid lines through its standard input and polls what
 * both processes print. Start collects each process's standard output into a StringBuilder under
 * that builder's lock, and Read and WaitFor take the same lock to look at it. Connect must run
 * before Type, because Type writes to the grid process that Connect starts. Dispose kills every
 * process that Start launched and deletes the temporary folder, and xUnit builds a new instance
 * for each test, so each test gets its own folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Convey.Tests
{
    // Each test starts the built bot, and the grid stand-in where it logs in, as processes as a user
    // starts them: the bot in a folder of its own holding the Convey.config that the test writes.
    public class ConveyTests : IDisposable
    {
        /// <summary>
        /// Written as the master in every config Connect makes; the tests expect the bot to answer
        /// offers and lures from Master and to stay silent to Other.
        /// </summary>
        private const string Master = "6b0c1fe2-4d4b-4e6e-9f3a-2f1c5d7a9e10";
        private const string Other = "0e4f2d1c-3b5a-4c6d-8e7f-9a0b1c2d3e4f";

        private readonly string _folder = Directory.CreateTempSubdirectory("convey").FullName;
        private readonly List<Process> _processes = new List<Process>();
        private readonly StringBuilder _grid = new StringBuilder();
        private readonly StringBuilder _bot = new StringBuilder();
        private Process _gridProcess;
        private Process _botProcess;

        public void Dispose()
        {
            _processes.ForEach(process => process.Kill());
            Directory.Delete(_folder, true);
        }

        private Process Start(string program, string arguments, StringBuilder output)
        {
            // The arguments are appended straight to the DLL path, so callers begin them with a
            // space, or pass an empty string for none; the working directory is the test folder,
            // where the bot looks for Convey.config.
            Process process = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, program) + arguments)
            {
                WorkingDirectory = _folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            _processes.Add(process);
            // Reads one character at a time, so output that has no trailing newline yet still
            // reaches the builder.
            Task.Run(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0) lock (output) output.Append((char) c);
            });
            return process;
        }

        private static string Read(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        private static void WaitFor(StringBuilder output, string text)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds, then asserts with the whole
            // output as the failure message.
            for (int i = 0; i < 300 && !Read(output).Contains(text); i++) Thread.Sleep(100);
            Assert.True(Read(output).Contains(text), Read(output));
        }

        private static int FreePort()
        {
            // Port 0 makes the system pick an unused port; the listener is stopped again so that
            // the grid or the HttpListener can bind to it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void Connect(string password)
        {
            int port = FreePort();
            // The grid accepts only the account "Convey Bot right", so Connect("wrong") makes it
            // answer "login fail".
            _gridProcess = Start("Grid.dll", " " + port + " Convey Bot right", _grid);
            // The config and the bot wait until the grid is listening, so the bot's first
            // connection attempt finds the port open.
            WaitFor(_grid, "Listening");
            // The grid address uses the grid's port, and the secret let:me:in is the one the relay
            // test authenticates with.
            File.WriteAllText(Path.Combine(_folder, "Convey.config"), "firstname:Convey\nlastname:Bot\npassword:" + password +
                "\ngrid:http://127.0.0.1:" + port + "/\nmaster:" + Master + "\nsecret:let:me:in\n");
            _botProcess = Start("Convey.dll", "", _bot);
        }

        private void Connected()
        {
            Connect("right");
            WaitFor(_bot, "Fully connected and accepting commands.");
        }

        private void Type(string line)
        {
            // The grid passes each typed line to the logged-in bot, except "kick", which closes
            // the bot's connection. Typed lines are not echoed, so the grid's output holds only
            // what the bot sent plus the grid's own listening line.
            _gridProcess.StandardInput.WriteLine(line);
        }

        private void Quits()
        {
            WaitFor(_bot, "Disconnected, shutting down...");
            WaitFor(_bot, "All operations completed. Quitting.");
            Assert.True(_botProcess.WaitForExit(10000));
        }

        [Theory]
        [InlineData(null, "Could not read configuration file.")]
        [InlineData("firstname:Convey\nnickname:Con\n", "Garbled line: nickname:Con,")]
        public void ConfigurationErrorsEndTheProgram(string config, string error)
        {
            // With null no file is written, so the bot cannot read a config; the other case has an
            // unknown key.
            if (config != null) File.WriteAllText(Path.Combine(_folder, "Convey.config"), config);
            Process bot = Start("Convey.dll", "", _bot);
            WaitFor(_bot, error);
            Assert.True(bot.WaitForExit(10000));
            Assert.Equal(1, bot.ExitCode);
        }

        [Fact]
        public void LogsInAndStabilizes()
        {
            Connected();
            WaitFor(_grid, "login Convey Bot");
        }

        [Fact]
        public void RefusedLoginShutsDown()
        {
            Connect("wrong");
            WaitFor(_grid, "login Convey Bot");
            WaitFor(_bot, "Failed Login...");
            Quits();
            Assert.DoesNotContain("Fully connected", Read(_bot));
        }

        [Fact]
        public void AcceptsFriendshipFromMastersOnly()
        {
            Connected();
            // Other's offer goes first, so by the time Master's answer reaches the grid, any
            // answer to Other would already be in the grid's output.
            Type("friend " + Other + " Ann Other");
            Type("friend " + Master + " Ann Master");
            // The stub's AcceptFriendship sends "friend", then the agent ID and the session ID.
            WaitFor(_grid, "friend " + Master + " ");
            WaitFor(_bot, "Accepting friendship with Ann Master.");
            Assert.DoesNotContain(Other, Read(_grid));
        }

        [Fact]
        public void AcceptsTeleportLuresFromMastersOnly()
        {
            Connected();
            Type("lure " + Other + " Ann Other come");
            Type("lure " + Master + " Ann Master come");
            // Expects requester, session and accept: the stub gives the sender's ID as the
            // session, and a true bool prints as True.
            WaitFor(_grid, "lure " + Master + " " + Master + " True");
            Assert.DoesNotContain(Other, Read(_grid));
        }

        [Fact]
        public void PrintsServerNotices()
        {
            Connected();
            Type("notice The region restarts soon");
            WaitFor(_bot, "[Server Message] : The region restarts soon");
        }

        [Fact]
        public void RelaysAuthenticatedAvatarsMessagesToTheAddress()
        {
            // Records each request as its HTTP method followed by its body.
            string url = "http://127.0.0.1:" + FreePort() + "/";
            List<string> requests = new List<string>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    lock (requests) requests.Add(context.Request.HttpMethod + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                    context.Response.Close();
                }
            });
            Connected();
            string from = "im " + Other + " Ann Other ";
            // Every message comes from Other as "im <id> Ann Other <text>". The first two address
            // commands come before the right secret, and "let" is a wrong secret.
            Type(from + "c " + url);
            Type(from + "auth let");
            Type(from + "c " + url);
            Type(from + "auth let:me:in");
            WaitFor(_bot, "Authenticated: Ann Other.");
            Type(from + "before the address");
            Type(from + "c notaurl");
            Type(from + "lost");
            WaitFor(_bot, "Relaying message: lost to: notaurl.");
            Type(from + "c " + url);
            Type("group " + Other + " Ann Other to the group");
            Type(from + "hello there");
            WaitFor(_bot, "Relaying message: hello there");
            // Waits up to 5 seconds for two requests, then 500 ms more so that a third request
            // would still be caught before the listener stops.
            for (int i = 0; i < 50 && requests.Count < 2; i++) Thread.Sleep(100);
            Thread.Sleep(500);
            listener.Stop();
            // Exactly two requests are expected, so the commands sent before authentication, the
            // message sent before an address was set, the message to notaurl and the group message
            // all send nothing.
            Assert.Equal(new[] {"POST CONVEY->" + url, "PUT hello there"}, requests);
        }

        [Theory]
        [InlineData("kick", "Disconnected...")]
        [InlineData("appearance fail", "Failed to set appearance...")]
        public void ShutsDownWhenTheGridDropsTheBot(string line, string cause)
        {
            Connected();
            Type(line);
            WaitFor(_bot, cause);
            Quits();
            // After "kick" the connection is already closed, so only the appearance failure lets
            // the bot's logout line reach the grid.
            if (line != "kick") WaitFor(_grid, "logout");
        }
    }
}
