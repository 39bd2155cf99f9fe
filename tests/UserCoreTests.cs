/*
 * Drives UserCore through login and character creation. A Region test host runs a RegionUser on
 * its own MessageSystem, connects to a CharDBHarness as "gameplay", and accepts a game client Peer
 * and a "login" Peer. Tests send login, client details, account property and create-character
 * messages, then check LoginFailed error codes, CharacterList contents, slot counts, access level
 * and what the CharDB stored. The user's handlers run on the region thread, so tests poll with
 * CharDBHarness.Wait instead of reading state straight after a send. The access list is
 * process-wide state, loaded by AccessListManager.Load, so tests that depend on it reload it
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CharDB;
using CoreUtil;
using CoreUtil.ShardEngineMath;
using MessageCore;
using ProtoBuf;
using ServerShared;
using ShardsInternalMessages.SharedLoginMessages;
using ShardsMessages.RegionToCharDB;
using ShardsMessages.SharedCharDBMessages;
using ShardsMessages.SharedClientMessages;
using Xunit;
using ClientCreateCharacterMessage = ShardsMessages.SharedClientMessages.CreateCharacterMessage;
using CharDBCreateCharacterMessage = ShardsMessages.SharedCharDBMessages.CreateCharacterMessage;

namespace ShardsServer.Tests
{
    public class UserCoreTests
    {
        [Fact]
        public void LoginRefusedForClientVersion()
        {
            using (var chardb = new CharDBHarness())
            {
                // "1.4" lacks the build field, so it is not the required 1.4.1
                Assert.Equal("ClientVersion", Refusal(chardb, Settings(), "old-client-user", _clientVersion: "1.4"));
            }
        }

        [Fact]
        public void LoginRefusedWithoutClientDetailsWhenAuthenticationEnabled()
        {
            // The connect time is set back by exactly c_AUTH_TIMEOUT, so the wait for
            // ClientDetails has already run out without the test having to sleep.
            var settings = Settings();
            settings.AuthenticationEnabled = true;
            using (var chardb = new CharDBHarness())
            {
                // The auth timeout has passed with no ClientDetails from the login server
                Assert.Equal("AuthenticationError", Refusal(chardb, settings, "unknown-user", _connectTime: DateTime.UtcNow - UserCore.c_AUTH_TIMEOUT));
            }
        }

        [Fact]
        public void LoginRefusedByWhitelistAccessRestrictionAndProductLevel()
        {
            // The loaded list has "listed-player" at Player level and "create-user" at CSR;
            // "unlisted-user" and "product-user" are not on it.
            LoadAccessList();
            var whitelist = Settings();
            whitelist.WhitelistRequired = true;
            var restricted = Settings();
            restricted.AccessRestriction = "CounselorPlus";
            var productLevel = Settings();
            productLevel.AuthenticationEnabled = true;
            productLevel.ProductLevelRestriction = 2;
            // ProductLevel "1" is below the ProductLevelRestriction of 2, which gives
            // NotAuthorized; the details are sent because authentication is on for that settings
            // object.
            var details = new ClientDetailsMessage() { UserId = "product-user", UserName = "Product", GlobalAccessLevel = "Player", PropEntries = new[] { new AccountPropEntry() { Name = "ProductLevel", Value = "1" } } };

            using (var chardb = new CharDBHarness())
            {
                // Each settings object turns on just one check, so each refusal shows that check's
                // own error code.
                Assert.Equal("WhitelistRequired", Refusal(chardb, whitelist, "unlisted-user"));
                // "listed-player" passes the list but is at Player level, below the CounselorPlus
                // restriction.
                Assert.Equal("AccessRestriction", Refusal(chardb, restricted, "listed-player"));
                Assert.Equal("NotAuthorized", Refusal(chardb, productLevel, "product-user", _details: details));
            }
        }

        [Fact]
        public void LoginGetsCharacterListAndAccountPropertiesChangeSlots()
        {
            var settings = Settings();
            settings.AuthenticationEnabled = true;
            var header = new CharDBCharacterHeaderObjectData() { ClientId = 7, Hue = 3, Color = 9, Scale = new Vec3() { X = 2 }, Variation = "tall" };
            using (var chardb = new CharDBHarness())
            {
                // The character and its header are written straight to the CharDB before the
                // region exists, so the login's character list already contains them.
                CreateCharacter(chardb, "list-user", "Hero", new CharDBCharacterHeaderData() { HeaderObjects = new[] { header } });
                using (var region = new Region(chardb.Port, settings))
                using (var client = region.ConnectClient())
                using (var login = new Peer("login", region.Port))
                {
                    // With authentication on, the user's access level and account properties come
                    // from these details, here CounselorPlus and a premium expiry far in the
                    // future.
                    login.Send(ClientDetailsMessage.MessageName, new ClientDetailsMessage() { UserId = "list-user", UserName = "Lister", GlobalAccessLevel = "CounselorPlus", PropEntries = new[] { new AccountPropEntry() { Name = "premiumSubscriptionExpire", Value = "2099-01-01" } } });
                    client.Send(LoginMessage.MessageName, Login("list-user"));
                    var list = client.Receive<CharacterListMessage>(CharacterListMessage.MessageName);

                    var hero = Assert.Single(list.Characters);
                    Assert.Equal(new[] { "Hero", "Mortal" }, new[] { hero.CharacterName, hero.ImmortalType });
                    var decoded = Assert.Single(hero.HeaderData.HeaderObjects);
                    // The header goes through the CharDB and back to the client, and every field
                    // is compared; ClientId, Hue and Color are uints and Scale.X is a float.
                    Assert.Equal(new object[] { 7u, 3u, 9u, 2f, "tall" }, new object[] { decoded.ClientId, decoded.Hue, decoded.Color, decoded.Scale.X, decoded.Variation });
                    Assert.Equal("CounselorPlus", list.AvailableImmortalType);
                    // The CSR template is above the user's access level
                    Assert.Equal(new[] { "player_template", "counselor_template" }, list.StartingTemplates.Select(item => item.TemplateId));
                    // Two slots and the premium subscription's extra one, none locked
                    Assert.Equal(new[] { 3, 0 }, new int[] { list.AllowedCharacterSlots, list.LockedCharacterSlots });

                    // Each call updates the premium expiry and waits for the slot count to follow:
                    // a past date gives 2, a future date gives 3, and null removes the property,
                    // which brings it back to 2.
                    Action<string, int> setExpiry = (_value, _slots) =>
                    {
                        login.Send(AccountPropertyUpdateMessage.MessageName, new AccountPropertyUpdateMessage() { UserId = "list-user", Name = "premiumSubscriptionExpire", Value = _value });
                        CharDBHarness.Wait(() => region.User.GetCharacterSlots() == _slots, _slots + " character slots");
                    };
                    setExpiry("2000-01-01", 2);
                    setExpiry("2099-01-01", 3);
                    setExpiry(null, 2);
                }
            }
        }

        [Fact]
        public void CreateCharacterIsSentOnceAndSecondLoginDropsUser()
        {
            LoadAccessList();
            using (var chardb = new CharDBHarness())
            {
                // The region is disposed at the end of this inner block, which closes its CharDB
                // session before GameplayModuleCount is checked.
                using (var region = new Region(chardb.Port, Settings()))
                using (var client = region.ConnectClient())
                {
                    client.Send(LoginMessage.MessageName, Login("create-user"));
                    client.Receive<CharacterListMessage>(CharacterListMessage.MessageName);
                    // In character select the client is pinged
                    client.Expect(PingMessage.MessageName);
                    client.Receive<PingMessage>(PingMessage.MessageName);

                    // Both creates are sent back to back. The character list read later holds only
                    // "First", so the second request is not passed on; IsImmortal is honoured
                    // because the access list gives this user CSR.
                    client.Send(ClientCreateCharacterMessage.MessageName, new ClientCreateCharacterMessage() { CharacterName = "First", IsImmortal = true });
                    client.Send(ClientCreateCharacterMessage.MessageName, new ClientCreateCharacterMessage() { CharacterName = "Second" });
                    // Logging in again is an error: the user is dropped and the client disconnected
                    client.Send(LoginMessage.MessageName, Login("create-user"));
                    WaitForDisconnect(client);
                    CharDBHarness.Wait(() => region.User.CurrentUserState == UserCore.UserState.Inactive, "the user to be logged out");
                    // The CSR level from the access list is still held after the user has been
                    // dropped.
                    Assert.Equal(AccessLevel.CSR, region.User.CurrentAccessLevel);
                }
                // The region's session closes after its create request has been handled
                CharDBHarness.Wait(() => CharDBModule.ServerInstance.GameplayModuleCount == 0, "the region to leave");
                // A new gameplay connection queries the CharDB directly, to see what was stored
                // independently of the region.
                using (var gameplay = chardb.Connect("gameplay"))
                {
                    gameplay.Expect(CharListMessage.MessageName);
                    gameplay.Send(RequestCharListMessage.MessageName, new RequestCharListMessage() { UserId = "create-user" });
                    var created = Assert.Single(gameplay.Receive<CharListMessage>(CharListMessage.MessageName).Characters);
                    Assert.Equal("First", created.CharacterName);
                    Assert.True(created.IsImmortal);
                }
            }
        }

        [Fact]
        public void UnlistedPlayerLogsInWithoutAuthenticationAndGetsOnlyThePlayerTemplate()
        {
            using (var chardb = new CharDBHarness())
            using (var region = new Region(chardb.Port, Settings()))
            using (var client = region.ConnectClient())
            {
                client.Send(LoginMessage.MessageName, Login("plain-user"));
                var list = client.Receive<CharacterListMessage>(CharacterListMessage.MessageName);
                // "plain-user" is not on the access list, so it logs in at Player level and only
                // the Player template is offered.
                Assert.Equal(new[] { "player_template" }, list.StartingTemplates.Select(item => item.TemplateId));

                // A template above the user's access level gives way to the default
                client.Send(ClientCreateCharacterMessage.MessageName, new ClientCreateCharacterMessage() { CharacterName = "Plain", StartingTemplate = "csr_template" });
                // StartingTemplate stays null until a create has been handled, so a non-null value
                // means creation has run.
                CharDBHarness.Wait(() => region.User.StartingTemplate != null, "the character to be created");
                Assert.Equal("player_template", region.User.StartingTemplate);
            }
        }

        /// <summary>
        /// Two slots and three templates, one per access level. Each call returns a new object, so
        /// a test can set flags on its copy without affecting the others.
        /// </summary>
        private static SettingsCommon Settings()
        {
            return new SettingsCommon()
            {
                AllowedCharacterSlots = 2,
                StartingTemplates = new[]
                {
                    new SettingsCommon.StartingTemplateInfo() { TemplateName = "player_template", AccessLevel = AccessLevel.Player },
                    new SettingsCommon.StartingTemplateInfo() { TemplateName = "counselor_template", AccessLevel = AccessLevel.CounselorPlus },
                    new SettingsCommon.StartingTemplateInfo() { TemplateName = "csr_template", AccessLevel = AccessLevel.CSR }
                }
            };
        }

        private static void LoadAccessList()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<AccessList><Entry UserId=\"create-user\" UserName=\"Creator\" AccessLevel=\"CSR\" />" +
                "<Entry UserId=\"listed-player\" UserName=\"Listed\" AccessLevel=\"Player\" /></AccessList>");
            AccessListManager.Load(path);
        }

        private static LoginMessage Login(string _userId, string _clientVersion = null)
        {
            // By default the login carries the required SettingsCommon.c_clientVersion, so only an
            // explicit _clientVersion can trip the version check.
            return new LoginMessage() { UserId = _userId, ClientVersion = _clientVersion ?? SettingsCommon.c_clientVersion.ToString() };
        }

        /// <summary>
        /// Logs the user in through a new region and returns the LoginFailed error code, once the
        /// client has been disconnected.
        /// </summary>
        private static string Refusal(CharDBHarness _chardb, SettingsCommon _settings, string _userId, string _clientVersion = null, ClientDetailsMessage _details = null, DateTime? _connectTime = null)
        {
            // Each refusal uses a new region and client, because a refused client is disconnected.
            using (var region = new Region(_chardb.Port, _settings, _connectTime))
            using (var client = region.ConnectClient())
            using (var login = new Peer("login", region.Port))
            {
                // Details, when given, go out before the login so the user can find them.
                if (_details != null)
                {
                    login.Send(ClientDetailsMessage.MessageName, _details);
                }
                client.Send(LoginMessage.MessageName, Login(_userId, _clientVersion));
                var failed = client.Receive<LoginFailedMessage>(LoginFailedMessage.MessageName);
                WaitForDisconnect(client);
                Assert.Equal(UserCore.UserState.Inactive, region.User.CurrentUserState);
                return failed.ErrorCode;
            }
        }

        private static void WaitForDisconnect(Peer _client)
        {
            // A disconnected client is detected by its session no longer having an IP address.
            CharDBHarness.Wait(() => _client.MessageSystem.GetIPAddressForSession(_client.SessionId) == null, "the client to be disconnected");
        }

        /// <summary>
        /// Creates a character in the CharDB and gives it header data, as a region does once the
        /// character is in the world.
        /// </summary>
        private static void CreateCharacter(CharDBHarness _chardb, string _userId, string _name, CharDBCharacterHeaderData _header)
        {
            using (var gameplay = _chardb.Connect("gameplay"))
            using (var stream = new MemoryStream())
            {
                // Both reply names are registered before sending, so the gameplay peer accepts
                // them.
                gameplay.Expect(CreateCharacterResponseMessage.MessageName, CharListMessage.MessageName);
                gameplay.Send(CharDBCreateCharacterMessage.MessageName, new CharDBCreateCharacterMessage() { UserId = _userId, CharacterName = _name });
                var created = gameplay.Receive<CreateCharacterResponseMessage>(CreateCharacterResponseMessage.MessageName);

                // The header is stored as protobuf with a Base128 length prefix, and those bytes
                // travel as CharacterHeaderData.
                Serializer.SerializeWithLengthPrefix(stream, _header, PrefixStyle.Base128);
                gameplay.Send(UpdateCharacterMessage.MessageName, new UpdateCharacterMessage() { UserId = _userId, CharacterId = created.CharacterId, PlayerObjectId = 1, CharacterHeaderData = stream.ToArray() });
                // The answer to a later request shows the update has been handled
                gameplay.Send(RequestCharListMessage.MessageName, new RequestCharListMessage() { UserId = _userId });
                gameplay.Receive<CharListMessage>(CharListMessage.MessageName);
            }
        }
    }

    /// <summary>
    /// UserCore as the region subclasses it: it hands in the settings and the MessageSystem.
    /// </summary>
    public class RegionUser : UserCore
    {
        private SettingsCommon regionSettings;
        private MessageSystem regionMessageSystem;

        public RegionUser(SettingsCommon _settings, MessageSystem _messageSystem, DateTime _connectTime)
        {
            regionSettings = _settings;
            regionMessageSystem = _messageSystem;
            // connectTime is UserCore's own state; setting it here lets a test back-date the
            // connection to reach the auth timeout.
            connectTime = _connectTime;
        }

        /// <summary>
        /// Exposes UserCore's startingTemplate, the template actually chosen at creation, for
        /// assertions.
        /// </summary>
        public string StartingTemplate { get { return startingTemplate; } }
        protected override SettingsCommon settings { get { return regionSettings; } }
        protected override MessageSystem messageSystem { get { return regionMessageSystem; } }
    }

    /// <summary>
    /// A region hosting one user: its MessageSystem listens for the game client and the login
    /// server and connects to the CharDB as "gameplay"; the user's messages are queued to it and
    /// a thread runs the region's messages and the user's Update.
    /// </summary>
    public class Region : MessageModule, IDisposable
    {
        /// <summary>
        /// Port is chosen during field initialisation, before the constructor body creates the
        /// MessageSystem that listens on it.
        /// </summary>
        public int Port = CharDBHarness.FreePort();
        public RegionUser User;
        private string charDBSessionId;
        /// <summary>
        /// volatile makes the region thread see the false written by Dispose and leave its loop.
        /// </summary>
        private volatile bool running = true;
        private Thread thread;

        /// <summary>
        /// The base constructor gets no MessageSystem; the field is set in the body, once Port is
        /// known.
        /// </summary>
        public Region(int _charDBPort, SettingsCommon _settings, DateTime? _connectTime = null) : base(null, "gameplay", new List<string>() { "Gameplay", "SharedCharDB", "Global", "LoginShared", "User" })
        {
            messageSystem = new MessageSystem(Port);
            User = new RegionUser(_settings, messageSystem, _connectTime ?? DateTime.UtcNow);
            Route<LoginMessage>(LoginMessage.MessageName, item => User.HandleLogin(item));
            Route<ClientCreateCharacterMessage>(ClientCreateCharacterMessage.MessageName, User.HandleCreateCharacter);
            Route<CharListMessage>(CharListMessage.MessageName, User.HandleCharListMessage);
            Route<CreateCharacterResponseMessage>(CreateCharacterResponseMessage.MessageName, User.HandleCreateCharacterResponse);
            Route<AccountPropertyUpdateMessage>(AccountPropertyUpdateMessage.MessageName, User.HandleAccountPropertyUpdateMessage);
            // ClientDetails is not queued to the user; it goes straight to UserCore's static
            // handler, since it arrives on the login server's session rather than the client's.
            RegisterHandler(ClientDetailsMessage.MessageName, item => UserCore.HandleClientDetailsMessage(messageSystem.DeserializeData<ClientDetailsMessage>(item.Message.Data)));

            messageSystem.RegisterModule(this);
            charDBSessionId = messageSystem.Connect("127.0.0.1", _charDBPort, "gameplay");
            // The loop pumps the region's messages, then runs the user's Update, then sleeps 1 ms.
            // It is a background thread so it cannot keep the process alive.
            thread = new Thread(() => { while (running) { ProcessMessages(); User.Update(); Thread.Sleep(1); } }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Route registers the name twice. The region handler only queues the message to the user,
        /// and the user's own handler later deserializes it as T and calls _handler, so the work
        /// runs in the user's message processing.
        /// </summary>
        private void Route<T>(string _messageName, Action<T> _handler)
        {
            RegisterHandler(_messageName, User.QueueMessage);
            User.RegisterHandler(_messageName, item => _handler(messageSystem.DeserializeData<T>(item.Message.Data)));
        }

        /// <summary>
        /// Connects the game client, which expects LoginFailed and CharacterList.
        /// </summary>
        public Peer ConnectClient()
        {
            var client = new Peer("client", Port);
            client.Namespaces.Add("Client");
            client.Expect(LoginFailedMessage.MessageName, CharacterListMessage.MessageName);
            // Waits for OnModuleConnect to record the client's session, so the user has a session
            // to send replies to before the test sends anything.
            CharDBHarness.Wait(() => User.SessionId != null, "the client's session");
            return client;
        }

        protected override void OnModuleConnect(string _sessionId, string _moduleName)
        {
            // Only the "client" connection becomes the user's session; the login and CharDB
            // connections do not.
            if (_moduleName == "client")
            {
                User.SessionId = _sessionId;
            }
        }

        public void Dispose()
        {
            // Clearing the flag and joining the thread means no handler or Update runs after this
            // point. Only then is the CharDB session closed, which lets GameplayModuleCount drop.
            running = false;
            thread.Join();
            messageSystem.DisconnectModule(charDBSessionId, "gameplay");
        }
    }
}
