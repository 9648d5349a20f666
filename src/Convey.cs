/*
 * Runs a bot that logs in with credentials from Convey.config and relays instant messages over
 * HTTP. Main attaches the event handlers and parses the config before it starts the connection
 * thread, so the handlers are already in place when login begins. The handlers set four readiness
 * flags in a shared dictionary. The connection thread waits on those flags and shuts the client
 * down once any of them turns false. Masters, listed by UUID, have their friendship offers and
 * teleport lures accepted. Senders who pass the secret are remembered by name, and their later
 * messages are sent by PUT to a URL they set with the c command.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using OpenMetaverse;
using System.Collections.Generic;

namespace Convey
{
    class Convey
    {
        /// <summary>
        /// The single client shared by Main, every event handler and the connection thread.
        /// </summary>
        private static readonly GridClient Client = new GridClient();
        private static string _firstName = string.Empty;
        private static string _lastName = string.Empty;
        private static string _password = string.Empty;
        /// <summary>
        /// UUIDs whose friendship offers and teleport lures are accepted. The list is filled from
        /// master lines at startup and grows again on each teleport request; duplicates are skipped
        /// and no entry is ever removed.
        /// </summary>
        private static List<UUID> _masters = new List<UUID>();

        private static readonly Thread MainConnectionThread = new Thread(MainConnection);
        /// <summary>
        /// Readiness flags keyed by letter: l for login, e for event queue, s for simulator, a for
        /// appearance. MainConnection replaces this with an empty dictionary before login, so only
        /// values that the handlers record after that count toward the four it waits for.
        /// </summary>
        private static Dictionary<char, bool> StabilizeChecks = new Dictionary<char, bool>
        {
            { 'l', false },
            { 'e', false },
            { 's', false },
            { 'a', false }
        };

        /// <summary>
        /// Agent names, not UUIDs, that have sent the right secret. Entries are never removed, so
        /// an agent stays authenticated for the life of the process.
        /// </summary>
        private static List<string> AuthAgents = new List<string>();

        /// <summary>
        /// Volatile because these fields are read and written from different threads: the
        /// connection loop, the IM handler and the relay threads.
        /// </summary>
        private static volatile bool _run = true;
        private static volatile string _url = string.Empty;

        public static void Main()
        {
            #region Client configuration
            Settings.LOG_LEVEL = Helpers.LogLevel.None;
            Client.Settings.STORE_LAND_PATCHES = true;
            Client.Settings.ALWAYS_DECODE_OBJECTS = true;
            Client.Settings.ALWAYS_REQUEST_OBJECTS = true;
            Client.Settings.SEND_AGENT_UPDATES = true;
            Client.Settings.USE_ASSET_CACHE = false;
            Client.Settings.FETCH_MISSING_INVENTORY = true;
            // Every handler must be attached before MainConnectionThread starts, because
            // BeginLogin raises these events right away.
            Client.Network.LoginProgress +=
                (HandleLoginProgress);
            Client.Appearance.AppearanceSet +=
                (HandleAppearanceSet);
            Client.Network.SimConnected +=
                (HandleSimulatorConnected);
            Client.Network.Disconnected +=
                (HandleDisconnected);
            Client.Network.SimDisconnected +=
                (HandleSimulatorDisconnected);
            Client.Network.EventQueueRunning +=
                (HandleEventQueueRunning);
            Client.Friends.FriendshipOffered +=
                (HandleFriendshipOffered);
            Client.Self.IM +=
                (HandleSelfIM);
            #endregion

            #region Configure
            // read application config
            try
            {
                // Each line has the form key:value. Only the six keys below are accepted; a
                // missing file prints a message and exits with code 1.
                foreach (string line in File.ReadLines("Convey.config"))
                {
                    // The split limit of 2 keeps any later colons in the value, so password:a:b
                    // gives the password a:b.
                    switch ((line.Split(new[] {':'}, 2))[0])
                    {
                        case "firstname":
                            _firstName = (line.Split(new[] {':'}, 2))[1];
                            break;

                        case "lastname":
                            _lastName = (line.Split(new[] {':'}, 2))[1];
                            break;

                        case "password":
                            _password = (line.Split(new[] {':'}, 2))[1];
                            break;

                        case "grid":
                            Client.Settings.LOGIN_SERVER = (line.Split(new[] {':'}, 2))[1];
                            break;

                        case "master":
                            UUID masterUUID = UUID.Zero;
                            if (!UUID.TryParse((line.Split(new[] {':'}, 2))[1], out masterUUID)) break;
                            if (!_masters.Contains(masterUUID)) _masters.Add(masterUUID);
                            break;

                        case "secret":
                            break;

                        // Any line whose key is not one of the six ends the program, and that
                        // includes a blank line, whose key is the empty string.
                        default:
                            Console.WriteLine("[Convey] : Garbled line: " + line + ", the program will now terminate.");
                            Environment.Exit(1);
                            break;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("[Convey] : Could not read configuration file.");
                Environment.Exit(1);
            }
            #endregion

            // termination
            (new List<int>(new int[Console.WindowWidth])).ForEach((i => Console.Write("-")));

            // Main returns after this call, and the process stays alive because this thread is a
            // foreground thread by default.
            MainConnectionThread.Start();
        }

        private static void HandleDisconnected(object sender, DisconnectedEventArgs e)
        {
            // Setting l to false here makes the monitor loop in MainConnection shut the bot down.
            Console.Write("\n[Convey] : Disconnected...");
            // set the stabilize booth check for disconnect
            if (!StabilizeChecks.ContainsKey('l')) StabilizeChecks.Add('l', false);
            else StabilizeChecks['l'] = false;
        }

        private static void HandleEventQueueRunning(object sender, EventQueueRunningEventArgs e)
        {
            Console.Write("\n[Convey] : Event queue started...");

            // set the stabilize booth check for running
            if (!StabilizeChecks.ContainsKey('e')) StabilizeChecks.Add('e', true);
            else StabilizeChecks['e'] = true;
        }

        private static void HandleSimulatorConnected(object sender, SimConnectedEventArgs e)
        {
            Console.Write("\n[Convey] : Simulator connected...");

            // set the stabilize booth check for connecting
            if (!StabilizeChecks.ContainsKey('s')) StabilizeChecks.Add('s', true);
            else StabilizeChecks['s'] = true;
        }

        private static void HandleSimulatorDisconnected(object sender, SimDisconnectedEventArgs e)
        {
            // do not proceed if we are still connected to any simulators
            if (Client.Network.Simulators.Count >= 1) return;

            Console.Write("\n[Convey] : Simulators disconnected...");

            // set the stabilize booth check for connecting
            if (!StabilizeChecks.ContainsKey('s')) StabilizeChecks.Add('s', false);
            else StabilizeChecks['s'] = false;
        }

        private static void HandleAppearanceSet(object sender, AppearanceSetEventArgs e)
        {
            // set the stabilize booth check for appearence set
            if (e.Success)
            {
                Console.Write("\n[Convey] : Appearance set...");
                if (!StabilizeChecks.ContainsKey('a')) StabilizeChecks.Add('a', true);
                else StabilizeChecks['a'] = true;
            }
            else
            {
                Console.Write("\n[Convey] : Failed to set appearance...");
                if (!StabilizeChecks.ContainsKey('a')) StabilizeChecks.Add('a', false);
                else StabilizeChecks['a'] = false;
            }
        }

        /// <summary>
        /// Status values other than Failed and Success are ignored, which leaves l unset while
        /// login is still in progress.
        /// </summary>
        private static void HandleLoginProgress(object sender, LoginProgressEventArgs e)
        {
            switch (e.Status)
            {
                case LoginStatus.Failed:
                    Console.Write("\n[Convey] : Failed Login...");
                    // set the stabilize boolean for failure
                    if (!StabilizeChecks.ContainsKey('l')) StabilizeChecks.Add('l', false);
                    else
                    {
                        StabilizeChecks['l'] = false;
                    }
                    break;

                case LoginStatus.Success:
                    // The indexer adds the key when it is missing, so this case needs no
                    // ContainsKey check.
                    Console.Write("\n[Convey] : Login ok...");

                    // set the stabilize boolean for login true
                    StabilizeChecks['l'] = true;
                    break;
            }
        }

        private static void HandleFriendshipOffered(object sender, FriendshipOfferedEventArgs e)
        {
            // check if this is a master, otherwise don't do anything
            if (!_masters.Contains(e.AgentID)) return;

            // accept
            Console.Write("\n[Convey] : Accepting friendship with " + e.AgentName + ".");
            // Only agents whose UUID is in _masters reach this point; other offers are left
            // unanswered.
            Client.Friends.AcceptFriendship(e.AgentID, e.SessionID);
        }

        /// <summary>
        /// Runs on its own thread. It logs in, waits for the flags to settle, then polls once a
        /// second until any flag becomes false, and finally logs out.
        /// </summary>
        private static void MainConnection()
        {
            // reinit, just to be safe
            StabilizeChecks = new Dictionary<char, bool>();

            // connect
            Client.Network.BeginLogin(new LoginParams(Client, _firstName, _lastName, _password, "[Nexa] Corrade", "1.0"));
            // wait for the stabilizing booth checks to pass
            Console.Write("\n[Corrade] : Stabilizing, please wait...");
            // The loop ends when all four keys exist or when any key is false. For example, after
            // l=true, s=true and e=true it keeps waiting; once a=false arrives it stops, even
            // though only four keys may not yet be present.
            do
            {
                Console.Write(".");
                Thread.Sleep(1000);
            } while (!StabilizeChecks.Count.Equals(4) && !StabilizeChecks.ContainsValue(false));

            // The ready message is printed only if no flag is false. If one is false, the first
            // pass of the loop below shuts the bot down.
            if (!StabilizeChecks.ContainsValue(false))
            {
                // if all is set ready then proceed
                Console.Write("\n[Corrade] : Fully connected and accepting commands.");
            }

            // A key that is missing does not count as false, so only a handler that writes false
            // ends this loop.
            while (_run)
            {
                Thread.Sleep(1000);

                // Check for stabilize wobble, if so then shut down the bot
                if (!StabilizeChecks.ContainsValue(false)) continue;

                Console.Write("\n[Corrade] : Disconnected, shutting down...");
                _run = false;
            }

            Console.Write("\n[Corrade] : All operations completed. Quitting.");

            // Termination
            (new List<int>(new int[Console.WindowWidth])).ForEach((i => Console.Write("-")));

            // finally shutdown the bot
            Client.Network.Logout();
            // Logout is called before Shutdown so the grid sees a clean logout before the network
            // layer closes.
            Client.Network.Shutdown(NetworkManager.DisconnectType.ClientInitiated);
        }

        /// <summary>
        /// Server notices are printed on one line, teleport lures are accepted only from masters,
        /// and private messages either authenticate the sender or are relayed by an authenticated
        /// sender.
        /// </summary>
        private static void HandleSelfIM(object sender, InstantMessageEventArgs e)
        {
            switch (e.IM.Dialog)
            {
                case InstantMessageDialog.MessageBox:
                    Console.Write("\n[Convey] : [Server Message] : " + e.IM.Message.Replace(Environment.NewLine, " "));
                    break;

                case InstantMessageDialog.RequestTeleport:
                    // accept teleport
                    try
                    {
                        // Reads the config again so that master lines added while the bot runs
                        // take effect. The split limit of 3 here means that anything after a
                        // second colon is left out of the UUID text.
                        foreach (string line in File.ReadLines("Convey.config"))
                        {
                            string[] lineArray = line.Split(new[] {':'}, 3);
                            switch ((lineArray)[0])
                            {
                                case "firstname":
                                    break;

                                case "lastname":
                                    break;

                                case "password":
                                    break;

                                case "grid":
                                    break;

                                case "master":
                                    UUID masterUUID = UUID.Zero;
                                    if (!UUID.TryParse((lineArray)[1], out masterUUID)) break;
                                    if (!_masters.Contains(masterUUID)) _masters.Add(masterUUID);
                                    break;

                                case "secret":
                                    break;
                            }
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        Console.Write("\n[Convey] : Could not read configuration file.");
                        Environment.Exit(1);
                    }
                    // check if the requester is a master, otherwise don't do anything
                    if (!_masters.Contains(e.IM.FromAgentID)) break;

                    // accept
                    Console.Write("\n[Convey] : Accepting teleport lure.");
                    // The lure is answered only after the master list has been refreshed, so a
                    // newly added master is accepted on their first request.
                    Client.Self.TeleportLureRespond(e.IM.FromAgentID, e.IM.IMSessionID, true);
                    break;

                default:
                    // do not proceed with group IMs
                    if (e.IM.GroupIM) break;

                    // The message is split on single spaces: the first word selects the action and
                    // the second word is its argument.
                    string[] msg = e.IM.Message.Split(new[] {' '});
                    if (msg[0].Equals("auth"))
                    {
                        // authenticate against config
                        try
                        {
                            // The secret is read from the file on each auth attempt, so edits
                            // apply without a restart. If there are several secret lines, matching
                            // any one of them authenticates the sender.
                            foreach (string line in File.ReadLines("Convey.config"))
                            {
                                string[] lineArray = line.Split(new[] {':'}, 2);
                                switch ((lineArray)[0])
                                {
                                    case "firstname":
                                        break;

                                    case "lastname":
                                        break;

                                    case "password":
                                        break;

                                    case "grid":
                                        break;

                                    case "master":
                                        break;

                                    case "secret":
                                        if (msg.Length < 2 || !(lineArray)[1].Equals(msg[1])) break;
                                        if (!AuthAgents.Contains(e.IM.FromAgentName))
                                            AuthAgents.Add(e.IM.FromAgentName);

                                        Console.Write("\n[Convey] : Authenticated: " + e.IM.FromAgentName + ".");
                                        break;
                                }
                            }
                        }
                        catch (FileNotFoundException)
                        {
                            Console.Write("\n[Convey] : Could not read configuration file.");
                            Environment.Exit(1);
                        }
                    }
                    else if (AuthAgents.Contains(e.IM.FromAgentName))
                    {
                        // The command c followed by an address stores that address as the relay
                        // target for all authenticated senders. Nothing after the second word is
                        // used.
                        if (msg[0].Equals("c") && msg.Length > 1)
                        {
                            _url = msg[1];
                            Console.Write("\n[Convey] : Updated URL to: " + _url + ".");
                            // Sends a POST whose body is CONVEY-> followed by the new URL to the
                            // new address. The response is closed, and a null response from
                            // HTTPRequest is skipped by the null-conditional operator.
                            HTTPRequest(_url, "POST", "CONVEY->" + _url)?.Close();
                            break;
                        }

                        // if there is no URL, don't do anything
                        if (_url.Equals(string.Empty)) break;

                        // Joining with single spaces rebuilds the text exactly as it arrived,
                        // since the split used the same separator.
                        string message = string.Join(" ", msg);

                        // if there is nothing more to do return
                        if (message.Equals(string.Empty))
                            break;

                        // The request runs on a new thread so the event handler is not blocked for
                        // up to the one-second timeout. The thread reads _url when it runs, so a c
                        // command that arrives first changes the target.
                        new Thread(() =>
                        {
                            Console.Write("\n[Convey] : Relaying message: " + message + " to: " + _url + ".");
                            HTTPRequest(_url, "PUT", string.Join(" ", msg))?.Close();
                        }).Start();
                    }
                    break;
            }
    }

        /// <summary>
        /// Sends data as a UTF-8 body with the given method and returns the response. On an HTTP
        /// error status it returns the error response; on a failure with no response, or a bad URL
        /// or method, it returns null, so callers must check before using the result.
        /// </summary>
        private static HttpWebResponse HTTPRequest(string url, string method, string data)
        {
            HttpWebResponse response;
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);

                WebRequest request = HttpWebRequest.Create(url);
                request.Method = method;
                // The timeout is 1000 milliseconds, and the body is sent as raw text even though
                // the content type says form-encoded.
                request.Timeout = 1000;
                request.ContentType = @"application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;

                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();

                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException ex)
            {
                // For a timeout or a failed connection, WebException.Response is null, so null is
                // returned in those cases too.
                response = (HttpWebResponse) ex.Response;
            }
            catch (Exception ex) when (ex is UriFormatException || ex is NotSupportedException ||
                                       ex is ArgumentException || ex is InvalidCastException)
            {
                response = null;
            }
            return response;
        }
    }
}
