// STAND-IN: a region server, the game server that drives the CharDB and hosts UserCore, is not
// rebuilt here. This console program stands in for it (and for cluster control, and the login
// server and one game client behind it) so that the CharDB and UserCore can be run the way a
// cluster runs them.
// It repeats none of the CharDB's logic; for UserCore it does only the host's part.
//
// Arguments: <CharDB host> <CharDB port> [region name] [cluster config] [client port] [access list]
// Commands, one a line on standard input:
//   send <MessageName> <json>     sends that contract with no session id (CharDB.* reaches the CharDB)
//   client <MessageName> <json>   sends it from the stand-in's game client to the region
//   control <MessageName> <json>  sends it as cluster control, on a session to the CharDB of its own
//   settings <json>               sets fields of UserCore's settings
//   quit
// Every message received prints as "<MessageName> <json>", the client's as "client ...", cluster
// control's as "control ...". For example:
//   control CharDB.ShutdownRequest {"RequestType":"Complete","ShouldRestart":false}
//   control Global.PanicMessage {"Reason":"maintenance"}
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using CoreUtil;
using CoreUtil.XML.ClusterConfig;
using MessageCore;
using ServerShared;
using ShardsInternalMessages.SharedLoginMessages;
using ShardsMessages.CharDBToRegion;
using ShardsMessages.RegionToCharDB;
using ShardsMessages.SharedCharDBMessages;
using ShardsMessages.SharedClientMessages;

namespace RegionStandIn
{
    /// <summary>
    /// The region's UserCore: it only hands in the host's settings and message system.
    /// </summary>
    public class RegionUser : UserCore
    {
        private SettingsCommon regionSettings;
        private MessageSystem regionMessageSystem;

        public RegionUser(SettingsCommon _settings, MessageSystem _messageSystem, string _sessionId)
        {
            regionSettings = _settings;
            regionMessageSystem = _messageSystem;
            sessionId = _sessionId;
            connectTime = DateTime.UtcNow;
        }

        protected override SettingsCommon settings { get { return regionSettings; } }
        protected override MessageSystem messageSystem { get { return regionMessageSystem; } }
    }

    /// <summary>
    /// A module that prints every contract of its namespaces that it receives.
    /// </summary>
    public class PrintingModule : MessageModule
    {
        public string Prefix;
        public Action<string, string> Connected = (_sessionId, _moduleName) => { };
        public Action<string, string> Disconnected = (_sessionId, _moduleName) => { };

        public PrintingModule(MessageSystem _messageSystem, string _name, string _prefix, params string[] _namespaces) : base(_messageSystem, _name, _namespaces.ToList())
        {
            Prefix = _prefix;
            foreach (var contract in Program.Contracts.Where(item => Namespaces.Contains(item.Key.Split('.')[0])))
            {
                RegisterHandler(contract.Key, Print);
            }
        }

        public void Print(IncomingMessage _message)
        {
            Type type = Program.Contracts[_message.Message.Name];
            object message = ProtoBuf.Serializer.NonGeneric.Deserialize(type, new System.IO.MemoryStream(_message.Message.Data));
            Console.WriteLine(Prefix + _message.Message.Name + " " + JsonSerializer.Serialize(message, type, Program.JsonOptions));
        }

        protected override void OnModuleConnect(string _sessionId, string _moduleName)
        {
            Connected(_sessionId, _moduleName);
        }

        protected override void OnModuleDisconnect(string _sessionId, string _moduleName)
        {
            Disconnected(_sessionId, _moduleName);
        }
    }

    public class Program
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions() { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };

        // Every contract by its MessageName
        public static readonly Dictionary<string, Type> Contracts = typeof(CharListMessage).Assembly.GetTypes()
            .Select(item => new { Type = item, Name = (item.GetProperty("MessageName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? item.GetField("MessageName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)) as string })
            .Where(item => item.Name != null)
            .ToDictionary(item => item.Name, item => item.Type);

        public static int Main(string[] _args)
        {
            if (_args.Length < 2)
            {
                Console.Error.WriteLine("Usage: RegionStandIn <CharDB host> <CharDB port> [region name] [cluster config] [client port] [access list]");
                return 1;
            }
            string regionName = _args.Length > 2 ? _args[2] : "region1";
            int clientPort = _args.Length > 4 ? int.Parse(_args[4]) : 0;

            SettingsCommon settings = new SettingsCommon();
            if (_args.Length > 3)
            {
                ClusterConfig config = ClusterConfig.Load(_args[3]);
                settings.StartingTemplates = SettingsCommon.CreateStartingTemplatesFromConfig(config);
                settings.FloodProtection = SettingsCommon.CreateClientFloodProtectionFromConfig(config);
                settings.Mod = Mod.CreateFromConfig(config);
            }
            if (_args.Length > 5)
            {
                AccessListManager.Load(_args[5]);
            }

            // The region: connected to the CharDB as gameplay, taking game clients on its port
            var regionSystem = new MessageSystem(clientPort);
            var region = new PrintingModule(regionSystem, "gameplay", "", "Gameplay", "SharedCharDB", "Global", "LoginShared", "User");
            var users = new Dictionary<string, RegionUser>();

            region.RegisterHandler(StartBackupMessage.MessageName, _message =>
            {
                region.Print(_message);
                // As a region does once it has saved its world
                var start = regionSystem.DeserializeData<StartBackupMessage>(_message.Message.Data);
                regionSystem.SerializeAndSendMessage(_message.SessionId, BackupCompleteMessage.MessageName, new BackupCompleteMessage() { BackupTag = start.BackupTag, RegionName = regionName });
            });
            region.RegisterHandler(CharListMessage.MessageName, _message =>
            {
                region.Print(_message);
                var list = regionSystem.DeserializeData<CharListMessage>(_message.Message.Data);
                users.Values.Where(item => item.UserId == list.UserId).ToList().ForEach(item => item.HandleCharListMessage(list));
            });
            region.RegisterHandler(CreateCharacterResponseMessage.MessageName, _message =>
            {
                region.Print(_message);
                var response = regionSystem.DeserializeData<CreateCharacterResponseMessage>(_message.Message.Data);
                users.Values.Where(item => item.UserId == response.UserId).ToList().ForEach(item => item.HandleCreateCharacterResponse(response));
            });
            region.RegisterHandler(ClientDetailsMessage.MessageName, _message =>
            {
                region.Print(_message);
                UserCore.HandleClientDetailsMessage(regionSystem.DeserializeData<ClientDetailsMessage>(_message.Message.Data));
            });
            region.RegisterHandler(AccountPropertyUpdateMessage.MessageName, _message =>
            {
                region.Print(_message);
                var update = regionSystem.DeserializeData<AccountPropertyUpdateMessage>(_message.Message.Data);
                users.Values.Where(item => item.UserId == update.UserId).ToList().ForEach(item => item.HandleAccountPropertyUpdateMessage(update));
            });

            // The client's User.* messages go to its user's own queue, which Update() runs
            foreach (var userMessage in Contracts.Keys.Where(item => item.StartsWith("User.")))
            {
                region.RegisterHandler(userMessage, _message =>
                {
                    RegionUser user;
                    if (_message.SessionId != null && users.TryGetValue(_message.SessionId, out user))
                    {
                        user.QueueMessage(_message);
                    }
                });
            }
            region.Connected = (_sessionId, _moduleName) =>
            {
                if (_moduleName == "client")
                {
                    var user = new RegionUser(settings, regionSystem, _sessionId);
                    user.RegisterHandler(LoginMessage.MessageName, _message => user.HandleLogin(regionSystem.DeserializeData<LoginMessage>(_message.Message.Data)));
                    user.RegisterHandler(ShardsMessages.SharedClientMessages.CreateCharacterMessage.MessageName, _message => user.HandleCreateCharacter(regionSystem.DeserializeData<ShardsMessages.SharedClientMessages.CreateCharacterMessage>(_message.Message.Data)));
                    user.RegisterHandler(SelectCharacterMessage.MessageName, _message => user.HandleSelectCharacter(regionSystem.DeserializeData<SelectCharacterMessage>(_message.Message.Data)));
                    users[_sessionId] = user;
                }
            };
            region.Disconnected = (_sessionId, _moduleName) =>
            {
                users.Remove(_sessionId);
                if (_moduleName == "chardb")
                {
                    Console.WriteLine("CharDB connection closed");
                }
            };
            regionSystem.RegisterModule(region);
            regionSystem.Connect(_args[0], int.Parse(_args[1]), "gameplay");

            // The game client, connected to the region's own client port when a client command needs it
            var clientSystem = new MessageSystem(0);
            var client = new PrintingModule(clientSystem, "client", "client ", "Client");
            string clientSessionId = null;
            client.Disconnected = (_sessionId, _moduleName) => clientSessionId = null;
            clientSystem.RegisterModule(client);

            // Cluster control, connected to the CharDB as module clusterControl when a control command needs it
            var controlSystem = new MessageSystem(0);
            var control = new PrintingModule(controlSystem, "clusterControl", "control ", "ClusterControl", "Global");
            string controlSessionId = null;
            control.Disconnected = (_sessionId, _moduleName) => controlSessionId = null;
            controlSystem.RegisterModule(control);

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    commands.Add(line);
                }
                commands.Add("quit");
            }) { IsBackground = true }.Start();

            while (true)
            {
                string command;
                while (commands.TryTake(out command))
                {
                    string[] parts = command.Trim().Split(' ', 3);
                    try
                    {
                        if (parts[0] == "quit")
                        {
                            return 0;
                        }
                        else if (parts[0] == "send" && parts.Length == 3)
                        {
                            regionSystem.SerializeAndSendMessage(parts[1], JsonSerializer.Deserialize(parts[2], Contracts[parts[1]], JsonOptions), 0, MessageProcessingOptions.None);
                        }
                        else if (parts[0] == "client" && parts.Length == 3)
                        {
                            // Processes the closing of a session the region ended before reopening it
                            client.ProcessMessages();
                            if (clientSessionId == null)
                            {
                                clientSessionId = clientSystem.Connect("127.0.0.1", clientPort, "client");
                            }
                            clientSystem.SerializeAndSendMessage(clientSessionId, parts[1], JsonSerializer.Deserialize(parts[2], Contracts[parts[1]], JsonOptions));
                        }
                        else if (parts[0] == "control" && parts.Length == 3)
                        {
                            if (controlSessionId == null)
                            {
                                controlSessionId = controlSystem.Connect(_args[0], int.Parse(_args[1]), "clusterControl");
                            }
                            controlSystem.SerializeAndSendMessage(controlSessionId, parts[1], JsonSerializer.Deserialize(parts[2], Contracts[parts[1]], JsonOptions));
                        }
                        else if (parts[0] == "settings" && parts.Length > 1)
                        {
                            foreach (var field in JsonDocument.Parse(command.Trim().Substring("settings".Length)).RootElement.EnumerateObject())
                            {
                                FieldInfo info = typeof(SettingsCommon).GetField(field.Name);
                                info.SetValue(settings, JsonSerializer.Deserialize(field.Value.GetRawText(), info.FieldType, JsonOptions));
                            }
                        }
                        else if (parts[0] != "")
                        {
                            Console.WriteLine("Unknown command: " + command);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Command failed: " + e.Message);
                    }
                }

                region.ProcessMessages();
                client.ProcessMessages();
                control.ProcessMessages();
                foreach (var user in users.Values.ToList())
                {
                    user.Update();
                }
                Thread.Sleep(10);
            }
        }
    }
}
