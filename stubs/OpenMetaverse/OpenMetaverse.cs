// Stand-in for the OpenMetaverse client library: only the members Convey uses. It logs in to the
// grid stand-in (stubs/Grid) over TCP and turns the grid's lines into the library's events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace OpenMetaverse
{
    public static class Helpers
    {
        public enum LogLevel { None }
    }

    public class Settings
    {
        public static Helpers.LogLevel LOG_LEVEL;
        /// <summary>
        /// Only LOGIN_SERVER is read in this stub, as a URI whose host and port take a plain TCP
        /// connection; the other settings change nothing here, unlike OpenMetaverse, where they
        /// steer land, object, asset and inventory handling.
        /// </summary>
        public string LOGIN_SERVER;
        public bool STORE_LAND_PATCHES;
        public bool ALWAYS_DECODE_OBJECTS;
        public bool ALWAYS_REQUEST_OBJECTS;
        public bool SEND_AGENT_UPDATES;
        public bool USE_ASSET_CACHE;
        public bool FETCH_MISSING_INVENTORY;
    }

    public readonly record struct UUID(Guid Guid)
    {
        public static readonly UUID Zero = default;

        public static bool TryParse(string val, out UUID result)
        {
            bool parsed = Guid.TryParse(val, out Guid guid);
            result = new UUID(guid);
            return parsed;
        }

        public override string ToString() => Guid.ToString("D");
    }

    public class GridClient
    {
        public readonly Settings Settings = new Settings();
        public readonly NetworkManager Network;
        public readonly AppearanceManager Appearance = new AppearanceManager();
        public readonly FriendsManager Friends;
        public readonly AgentManager Self;

        public GridClient()
        {
            Network = new NetworkManager(this);
            Friends = new FriendsManager(Network);
            Self = new AgentManager(Network);
        }
    }

    public class LoginParams
    {
        public readonly string FirstName;
        public readonly string LastName;
        public readonly string Password;

        /// <summary>
        /// The client, channel and version are ignored in this stub, whereas OpenMetaverse keeps
        /// the channel and version for its login request.
        /// </summary>
        public LoginParams(GridClient client, string firstName, string lastName, string password, string channel, string version)
        {
            FirstName = firstName;
            LastName = lastName;
            Password = password;
        }
    }

    public enum LoginStatus { Failed, Success }

    public class Simulator { }

    public class NetworkManager
    {
        public enum DisconnectType { ClientInitiated }

        private readonly GridClient _client;
        private TcpClient _connection;
        private volatile StreamWriter _writer;

        public readonly List<Simulator> Simulators = new List<Simulator>();
        public event EventHandler<LoginProgressEventArgs> LoginProgress;
        public event EventHandler<SimConnectedEventArgs> SimConnected;
        public event EventHandler<SimDisconnectedEventArgs> SimDisconnected;
        public event EventHandler<EventQueueRunningEventArgs> EventQueueRunning;
        public event EventHandler<DisconnectedEventArgs> Disconnected;

        internal NetworkManager(GridClient client)
        {
            _client = client;
        }

        public void BeginLogin(LoginParams loginParams)
        {
            new Thread(() => Connect(loginParams)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Only sends a logout line and returns at once, unlike OpenMetaverse, whose Logout waits
        /// for the grid's reply and then shuts the connection down.
        /// </summary>
        public void Logout()
        {
            Send("logout");
        }

        public void Shutdown(DisconnectType type)
        {
            _connection?.Close();
        }

        internal void Send(string line)
        {
            lock (this) _writer?.WriteLine(line);
        }

        private void Connect(LoginParams loginParams)
        {
            try
            {
                Uri grid = new Uri(_client.Settings.LOGIN_SERVER);
                _connection = new TcpClient(grid.Host, grid.Port);
            }
            catch (Exception)
            {
                LoginProgress?.Invoke(this, new LoginProgressEventArgs(LoginStatus.Failed));
                return;
            }
            _writer = new StreamWriter(_connection.GetStream()) { AutoFlush = true, NewLine = "\n" };
            Send("login " + loginParams.FirstName + " " + loginParams.LastName + " " + loginParams.Password);
            try
            {
                StreamReader reader = new StreamReader(_connection.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null) Receive(line.Split(' '));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            _writer = null;
            Simulators.Clear();
            SimDisconnected?.Invoke(this, new SimDisconnectedEventArgs());
            Disconnected?.Invoke(this, new DisconnectedEventArgs());
        }

        private void Receive(string[] words)
        {
            switch (words[0])
            {
                case "login":
                    LoginProgress?.Invoke(this, new LoginProgressEventArgs(words[1] == "ok" ? LoginStatus.Success : LoginStatus.Failed));
                    break;
                case "sim":
                    Simulators.Add(new Simulator());
                    SimConnected?.Invoke(this, new SimConnectedEventArgs());
                    break;
                case "eventqueue":
                    EventQueueRunning?.Invoke(this, new EventQueueRunningEventArgs());
                    break;
                case "appearance":
                    _client.Appearance.OnAppearanceSet(words[1] == "ok");
                    break;
                case "friend":
                    UUID.TryParse(words[1], out UUID friend);
                    _client.Friends.OnFriendshipOffered(friend, words[2] + " " + words[3]);
                    break;
                case "notice":
                    _client.Self.OnIM(new InstantMessage { Dialog = InstantMessageDialog.MessageBox, Message = string.Join(" ", words, 1, words.Length - 1) });
                    break;
                case "im":
                case "group":
                case "lure":
                    UUID.TryParse(words[1], out UUID from);
                    // The sender's ID is reused as the IM session ID in this stub, while
                    // OpenMetaverse takes the session ID from the message itself.
                    _client.Self.OnIM(new InstantMessage
                    {
                        FromAgentID = from,
                        FromAgentName = words[2] + " " + words[3],
                        IMSessionID = from,
                        Message = string.Join(" ", words, 4, words.Length - 4),
                        Dialog = words[0] == "lure" ? InstantMessageDialog.RequestTeleport : InstantMessageDialog.MessageFromAgent,
                        GroupIM = words[0] == "group"
                    });
                    break;
            }
        }
    }

    public class AppearanceManager
    {
        public event EventHandler<AppearanceSetEventArgs> AppearanceSet;

        internal void OnAppearanceSet(bool success)
        {
            AppearanceSet?.Invoke(this, new AppearanceSetEventArgs(success));
        }
    }

    public class FriendsManager(NetworkManager network)
    {
        public event EventHandler<FriendshipOfferedEventArgs> FriendshipOffered;

        public void AcceptFriendship(UUID fromAgentID, UUID imSessionID)
        {
            network.Send("friend " + fromAgentID + " " + imSessionID);
        }

        internal void OnFriendshipOffered(UUID agentID, string agentName)
        {
            // Passes the offering agent's ID as the session ID too, where OpenMetaverse passes the
            // offer's own IM session ID.
            FriendshipOffered?.Invoke(this, new FriendshipOfferedEventArgs(agentID, agentName, agentID));
        }
    }

    public class AgentManager(NetworkManager network)
    {
        public event EventHandler<InstantMessageEventArgs> IM;

        public void TeleportLureRespond(UUID requesterID, UUID sessionID, bool accept)
        {
            network.Send("lure " + requesterID + " " + sessionID + " " + accept);
        }

        internal void OnIM(InstantMessage im)
        {
            IM?.Invoke(this, new InstantMessageEventArgs(im));
        }
    }

    public enum InstantMessageDialog { MessageFromAgent, MessageBox, RequestTeleport }

    public struct InstantMessage
    {
        public UUID FromAgentID;
        public string FromAgentName;
        public UUID IMSessionID;
        public InstantMessageDialog Dialog;
        public string Message;
        public bool GroupIM;
    }

    public class LoginProgressEventArgs(LoginStatus status) : EventArgs
    {
        public LoginStatus Status { get; } = status;
    }

    public class AppearanceSetEventArgs(bool success) : EventArgs
    {
        public bool Success { get; } = success;
    }

    public class FriendshipOfferedEventArgs(UUID agentID, string agentName, UUID sessionID) : EventArgs
    {
        public UUID AgentID { get; } = agentID;
        public string AgentName { get; } = agentName;
        public UUID SessionID { get; } = sessionID;
    }

    public class InstantMessageEventArgs(InstantMessage im) : EventArgs
    {
        public InstantMessage IM { get; } = im;
    }

    public class SimConnectedEventArgs : EventArgs { }

    public class SimDisconnectedEventArgs : EventArgs { }

    public class EventQueueRunningEventArgs : EventArgs { }

    public class DisconnectedEventArgs : EventArgs { }
}
