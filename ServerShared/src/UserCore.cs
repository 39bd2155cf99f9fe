/*
 * Drives one client session through login on a shard server. A login request moves the user from
 * Connecting to Auth. Update then polls each tick until login-server details for the same user id
 * appear in a shared static list, the 30-second auth timeout passes, or no authentication is
 * needed. DoLogin runs access, ban and restriction checks and either fails the login or moves to
 * CharacterSelect, after which a character list request goes out and its reply is turned into the
 * list sent to the client. Settings and messaging come from virtual properties that return null
 * here, and several virtual checks default to letting everyone through. Exceptions caught in
 * Update or HandleLogin drop the user and set Inactive, which later login calls ignore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using ShardsInternalMessages.SharedLoginMessages;
using ShardsMessages.SharedCharDBMessages;
using ShardsMessages.SharedClientMessages;
using CoreUtil;
using MessageCore;
using ProtoBuf;
using AccountPropEntry = ShardsInternalMessages.SharedLoginMessages.AccountPropEntry;

namespace ServerShared
{
    /// <summary>
    /// Holds per-session login state; only the static auth list and HandleClientDetailsMessage are
    /// shared across instances.
    /// </summary>
    public class UserCore : SubmoduleMessageListener
    {
        /// <summary>
        /// Measured from connectTime; once it has passed, an Auth-state Update logs in with
        /// whatever auth data exists, possibly none.
        /// </summary>
        public static TimeSpan c_AUTH_TIMEOUT = TimeSpan.FromSeconds(30);

        /// <summary>
        /// MinValue makes the first Update in CharacterSelect or ClientLoading send a ping at once.
        /// </summary>
        protected DateTime nextPingTime = DateTime.MinValue;
        protected TimeSpan pingFreq = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Cleared by LoginFail and DisconnectUser.
        /// </summary>
        protected bool clientConnected = true;

        /// <summary>
        /// Login-server details for one user, held in clientAuthData until that user's Update takes
        /// them.
        /// </summary>
        protected class ClientAuthData
        {
            public string UserId;
            public string UserName;
            public AccessLevel GlobalAccessLevel;
            public object ExtraData;
            public DateTime ReceiveTime;
            public Dictionary<string, string> AccountProperties;

            public ClientAuthData(string _userId, string _userName, AccessLevel _globalAccessLevel, AccountPropEntry[] _propEntries, object _extraData = null)
            {
                UserId = _userId;
                UserName = _userName;
                GlobalAccessLevel = _globalAccessLevel;
                // Property entries become a name-to-value map; duplicate names make ToDictionary
                // throw, and a null array leaves the map null, which DoLogin and OnLoginSuccess
                // check for.
                AccountProperties = (_propEntries != null) ? _propEntries.ToDictionary((AccountPropEntry item) => { return item.Name; }, (AccountPropEntry item) => { return item.Value; }) : null;
                ExtraData = _extraData;
                ReceiveTime = DateTime.UtcNow;
            }
        };

        /// <summary>
        /// Shared by every UserCore: HandleClientDetailsMessage keeps at most one entry per user
        /// id, and the matching user's Update removes it when found.
        /// </summary>
        protected static List<ClientAuthData> clientAuthData = new List<ClientAuthData>();

        /// <summary>
        /// Explicit values fix each state's number. This class moves a user from Connecting to
        /// Auth, optionally through DroppingExistingUser, then to CharacterSelect, and to Inactive
        /// on failure or logout; the other states are not set here.
        /// </summary>
        public enum UserState
        {
            Connecting = 0,
            Auth = 1,
            DroppingExistingUser = 2,
            CharacterSelect = 3,
            ClientLoading = 4,
            InGame = 5,
            DisconnectedWaitForGameplay = 6,
            DisconnectedWaitForSave = 7,
            TransferringWaitForGameplay = 8,
            TransferringWaitForSave = 9,
            TransferringWaitForCluster = 10,
            RegionTransfer = 11,
            Inactive = 12
        }

        public static void HandleClientDetailsMessage(ClientDetailsMessage _msg)
        {
            // Dropping any older entry for the user first keeps one pending entry per user id, the
            // latest.
            clientAuthData.RemoveAll(item => { return item.UserId == _msg.UserId; });
            // A null access level string, or one that names no AccessLevel member, falls back to
            // Player instead of failing the parse.
            bool isValid = (_msg.GlobalAccessLevel != null && Enum.IsDefined(typeof(AccessLevel), _msg.GlobalAccessLevel));
            AccessLevel accessLevel = AccessLevel.Player;
            if (isValid)
                accessLevel = (AccessLevel)Enum.Parse(typeof(AccessLevel), _msg.GlobalAccessLevel);

            clientAuthData.Add(
                new ClientAuthData(_msg.UserId, _msg.UserName, accessLevel, _msg.PropEntries)
            );
        }

        /// <summary>
        /// Starts at the enum default, 0, which is Connecting, the only state HandleLogin accepts.
        /// </summary>
        protected UserState userState;
        public UserState CurrentUserState { get { return userState; } }

        protected string sessionId;

        public string SessionId { get { return sessionId; } set { sessionId = value; } }

        protected string userId;

        public string UserId { get { return userId; } set { userId = value; } }

        protected string ipAddress;

        public string IPAddress { get { return ipAddress; } set { ipAddress = value; } }

        protected string charName = null;

        public string CharName { get { return charName; } set { charName = value; } }

        protected AccessLevel currentAccessLevel;
        public AccessLevel CurrentAccessLevel { get { return currentAccessLevel; } }

        protected AccessEntry accessEntry;
        public AccessEntry AccessEntry { get { return accessEntry; } }

        protected DateTime connectTime;
        public DateTime ConnectTime { get { return connectTime; } }

        //Caching variables to verify client login before finishing login
        protected ClientAuthData cachedAuthData = null;
        /// <summary>
        /// Replaced by the auth data's map on login success and edited by account property updates;
        /// read by the premium check.
        /// </summary>
        protected Dictionary<string, string> accountProperties = new Dictionary<string, string>();

        /// <summary>
        /// Both return null here; the login path dereferences them, so a derived class overrides
        /// them before any message handling.
        /// </summary>
        protected virtual SettingsCommon settings { get { return null; } }
        protected virtual MessageSystem messageSystem { get { return null; } }

        /// <summary>
        /// Stays 0 in this class; GetUserIdCharacterId reports it.
        /// </summary>
        protected ulong characterId = 0;
        /// <summary>
        /// Set by the first accepted character creation request and never cleared here, so later
        /// requests are only logged.
        /// </summary>
        protected bool isNewChar;

        protected string startingTemplate;

        /// <summary>
        /// Set by HandleLogin and cleared at the start of DoLogin; while it is set, Update waits
        /// for auth data or the timeout even when authentication is not required.
        /// </summary>
        protected bool isDoingLocalTransfer;

        /// <summary>
        /// Last character list received, capped at 10 entries.
        /// </summary>
        protected List<CharacterHeader> cachedCharacterHeaders;

        public virtual void Update()
        {
            try
            {
                ProcessMessages();

                if (userState == UserState.Auth)
                {
                    // Taking the entry out of the shared list consumes it, so the same details
                    // cannot be applied twice; Remove with null when nothing is found changes
                    // nothing.
                    var authData = clientAuthData.FirstOrDefault(item => item.UserId == userId);
                    clientAuthData.Remove(authData);

                    // Three ways out of Auth: details arrived, 30 seconds passed since
                    // connectTime, or a non-transfer login that needs no authentication. On
                    // timeout authData is null, so DoLogin fails the login when authentication is
                    // enabled.
                    if (authData != null || DateTime.UtcNow >= connectTime + c_AUTH_TIMEOUT || (!RequiresAuthentication() && !isDoingLocalTransfer)) //Timeout
                    {
                        //Continue with the login
                        DoLogin(authData);
                    }
                }
                else if (userState == UserState.CharacterSelect || userState == UserState.ClientLoading) //Idle loops while in login server
                {
                    //After 1-second of inactivity, send client a ping message.  The engine will service this message and send a reply
                    // automatically.  If it does not, the client will assume the login server is down and self-disconnect
                    if (DateTime.UtcNow >= nextPingTime)
                    {
                        messageSystem.SerializeAndSendMessage(sessionId, PingMessage.MessageName, new PingMessage(),
                            0,
                            MessageProcessingOptions.None);
                        // Schedules the next ping pingFreq later, one second by default, so at
                        // most one ping per second goes out.
                        nextPingTime = DateTime.UtcNow + pingFreq;
                    }
                }
                else if (userState == UserState.DroppingExistingUser)
                {
                    // Polls every tick until the kicked session is gone, then finishes the login
                    // with the auth data DoLogin stored.
                    if (!IsAlreadyLoggedIn())
                    {
                        OnLoginSuccess(cachedAuthData);
                        // Cleared so the held details are not reused.
                        cachedAuthData = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the tick ends the session: DropUser disconnects, logs an error
                // and sets Inactive.
                ShardEngineDebug.LogException(e);
                DropUser("Critical error occured - " + e.Message);
            }
        }

        public virtual void HandleLogin(LoginMessage _msg, bool isLocalTransfer = false)
        {
            try
            {
                // Recorded before the Inactive check, so it is set on every call.
                isDoingLocalTransfer = isLocalTransfer;

                if (userState == UserState.Inactive)
                    return;

                // A second login on the same session throws here, and the catch below drops the
                // user.
                if (userState != UserState.Connecting)
                {
                    throw new Exception("[User::HandleLogin] User requested login while already logged in: " + sessionId +
                                        " UserId: " + _msg.UserId);
                }

                userId = _msg.UserId;
                ipAddress = messageSystem.GetIPAddressForSession(sessionId);

                //Ensure the client has the correct version for the server.
                Version clientVersion = new Version(_msg.ClientVersion);
                // A malformed or null version string makes the Version constructor throw, which
                // the catch turns into a drop; a version that parses but differs gets LoginFail,
                // with the required version shown to three parts.
                if (!clientVersion.Equals(SettingsCommon.c_clientVersion, 3))
                {
                    LoginFail(
                        "This client version is not supported. A client version of: " +
                        SettingsCommon.c_clientVersion.ToString(3) +
                        " is required. (To update, run the Legends of Aria launcher from the Start menu)",
                        "ClientVersion",
                        "Attempt to login with incorrect client version: " + _msg.ClientVersion);

                    return;
                }

                ShardEngineDebug.DebugLog(TraceEventType.Information, "[User][HandleLogin] Logging in user SessionId: " + sessionId + " UserId: " + _msg.UserId);

                // From here Update polls each tick for login-server details.
                userState = UserState.Auth;

                // Without authentication and outside a local transfer, login completes at once
                // with no auth data; otherwise Update decides.
                if (!RequiresAuthentication() && !isLocalTransfer)
                {
                    //Do login and forget about making a request since we're not required to authenticate with a login server
                    DoLogin(null);
                }
            }
            catch (Exception e)
            {
                ShardEngineDebug.LogException(e);
                DropUser("Critical error occured - " + e.Message);
            }
        }

        public void HandleCreateCharacter(ShardsMessages.SharedClientMessages.CreateCharacterMessage _message)
        {
            // Only the first creation request per user object is forwarded; the flag is set after
            // sending.
            if (!isNewChar)
            {
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[User][HandleCreateCharacter] User requested character create SessionId: " + sessionId + " UserId: " + userId + " with Name: " + _message.CharacterName);

                // Outside CharacterSelect this throws to the caller, since this handler has no
                // catch.
                if (userState != UserState.CharacterSelect)
                    throw new Exception("[User::HandleCreateCharacter] User requested character create while already in game SessionId: " + sessionId + " UserId: " + userId);

                // Mortal by default; an immortal request takes the access level that DoLogin
                // resolved for the user.
                currentAccessLevel = AccessLevel.Player;

                if (_message.IsImmortal)
                    currentAccessLevel = AccessEntry.UserAccessLevel;

                // Goes out as a CharDB create request keyed by user id, through the overload that
                // takes no session id.
                messageSystem.SerializeAndSendMessage(ShardsMessages.SharedCharDBMessages.CreateCharacterMessage.MessageName, new ShardsMessages.SharedCharDBMessages.CreateCharacterMessage()
                {
                    UserId = userId,
                    CharacterName = _message.CharacterName,
                    IsImmortal = _message.IsImmortal
                }, 0, MessageProcessingOptions.None);

                isNewChar = true;
                // The name is kept here. The starting template below falls back to the first
                // configured template when the request names none or one not allowed for the user;
                // with no templates configured, First throws.
                charName = _message.CharacterName;

                //Only a template offered for the user's access level is taken, as in HandleCharListMessage
                startingTemplate = (_message.StartingTemplate != null && settings.StartingTemplates.Any(item => item.TemplateName == _message.StartingTemplate && item.AccessLevel <= AccessEntry.UserAccessLevel)) ? _message.StartingTemplate : settings.StartingTemplates.First().TemplateName;
            }
            else
            {
                ShardEngineDebug.DebugLog(TraceEventType.Warning, "User sent multiple character creation requests! SessionId: " + sessionId + " UserId: " + userId + " with Name: " + _message.CharacterName);
            }
        }

        /// <summary>
        /// True only when premiumSubscriptionExpire exists, parses as a date and lies after the
        /// current UTC time; a missing or unparsable value counts as inactive.
        /// </summary>
        public bool IsPremiumSubscriptionActive() {
            string expiration = null;
            DateTime expirationTime;
            return accountProperties.TryGetValue("premiumSubscriptionExpire", out expiration) && expiration != null && DateTime.TryParse(expiration, out expirationTime) && expirationTime > DateTime.UtcNow;
        }

        /// <summary>
        /// Adds one slot to the configured count while premium is active; for example, 3 configured
        /// slots give 4.
        /// </summary>
        public int GetCharacterSlots() {
            int result = settings.AllowedCharacterSlots;
            if (IsPremiumSubscriptionActive()) {
                result++;
            }
            return result;
        }

        public void HandleCharListMessage(CharListMessage _charListMessage)
        {
            // A list arriving for an in-game user is treated as an error and drops the session.
            if (userState == UserState.InGame)
            {
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[User::CharListRecieved] Received character list response for user already in game.");
                DropUser("Error");
                return;
            }

            ShardEngineDebug.DebugLog(TraceEventType.Verbose, "[User::CharListRecieved] Recieved character list for UserId: " + userId + " Count: " + (_charListMessage.Characters == null ? 0 : _charListMessage.Characters.Length));

            // A null list becomes empty so the counts below still work.
            cachedCharacterHeaders = (_charListMessage.Characters == null) ? new List<CharacterHeader>() : _charListMessage.Characters.ToList();
            AccessLevel userAccessLevel = AccessEntry.UserAccessLevel;
            string userAccessLevelStr = Enum.GetName(typeof(AccessLevel), userAccessLevel);
            string availableImmortalType = null;
            // Users above Player may create one immortal: the offer carries the access level name
            // and is withdrawn if any listed character is already immortal. This scan runs before
            // the list is capped at 10.
            if (userAccessLevel != AccessLevel.Player)
            {
                availableImmortalType = userAccessLevelStr;
                foreach (CharacterHeader existingImmortal in cachedCharacterHeaders)
                {
                    if (existingImmortal.IsImmortal)
                        availableImmortalType = null;
                }
            }

            if (cachedCharacterHeaders.Count > 10)
            {
                // Truncate the list at 10 to prevent the client from being flooded with character data that is clearly malicious and wouldn't be played anyway
                cachedCharacterHeaders = cachedCharacterHeaders.GetRange(0, 10);
            }

            // Traced with 3 configured slots: 2 characters without premium give 3, and with
            // premium 4; 4 characters without premium still give 3; 6 characters exceed 3 plus 1,
            // so the character count, 6, is used.
            int availableCharacterSlots = cachedCharacterHeaders.Count;
            if (cachedCharacterHeaders.Count <= settings.AllowedCharacterSlots + 1) {
                availableCharacterSlots = GetCharacterSlots();
            }

            // Only templates at or below the user's access level are offered, matching the check
            // in HandleCreateCharacter.
            var startingTemplates = settings.StartingTemplates.Where(item => item.AccessLevel <= userAccessLevel);
            // LockedCharacterSlots is 1 exactly when the slot count equals the configured count,
            // as in the no-premium case; before the byte cast the count is at most 10 or the
            // configured count plus one.
            var clientMessage = new CharacterListMessage()
            {
                Characters = (cachedCharacterHeaders == null) ? null : cachedCharacterHeaders.Select((CharacterHeader entry) => {
                    // Immortal characters are shown with the user's current access level name, all
                    // others as Mortal.
                    return new CharacterListEntry() {
                        CharacterName = entry.CharacterName,
                        ImmortalType = entry.IsImmortal ? userAccessLevelStr : "Mortal",
                        HeaderData = DeserializeCharacterHeaderData(entry.CharacterHeaderData)
                    };
                }).ToArray(),
                AvailableImmortalType = availableImmortalType,
                StartingTemplates = startingTemplates.Select(item => { return new PlayerTemplateEntry() { TemplateId = item.TemplateName, DisplayName = item.DisplayName }; }).ToArray(),
                AllowedCharacterSlots = (byte)availableCharacterSlots,
                LockedCharacterSlots = (availableCharacterSlots == settings.AllowedCharacterSlots) ? (byte)1 : (byte)0
            };
            messageSystem.SerializeAndSendMessage(sessionId, CharacterListMessage.MessageName, clientMessage, 0, MessageProcessingOptions.None);
        }

        /// <summary>
        /// Only logs in this class; overrides add behaviour.
        /// </summary>
        public virtual void HandleSelectCharacter(SelectCharacterMessage _message)
        {
            ShardEngineDebug.DebugLog(TraceEventType.Information, "[User::HandleSelectCharacter] Select Character message received for user with SessionId: " + sessionId +", userId: "+ userId);
        }

        public virtual void HandleCreateCharacterResponse(CreateCharacterResponseMessage _responseMessage)
        {
            ShardEngineDebug.DebugLog(TraceEventType.Information, "[User::CreateCharacterResponseMessage] Character created for UserId: " + userId + " with CharacterId: " + _responseMessage.CharacterId);
        }

        /// <summary>
        /// A null value deletes the property and a non-null one adds or replaces it; this writes
        /// into whichever map accountProperties holds, including one taken from auth data.
        /// </summary>
        public virtual void HandleAccountPropertyUpdateMessage(AccountPropertyUpdateMessage msg) {
            // Update cached account properties
            if (msg.Value != null) {
                accountProperties[msg.Name] = msg.Value;
            } else if (accountProperties.ContainsKey(msg.Name)) {
                accountProperties.Remove(msg.Name);
            }
            return;
        }

        public virtual void HandleUserItemFulfillmentsMessage(UserItemFulfillmentsMessage msg) {

        }
        public virtual void HandleCompleteItemFulfillmentResponseMessage(CompleteItemFulfillmentResponseMessage msg) {

        }

        protected virtual void DoLogin(ClientAuthData _authData = null)
        {
            // Cleared first so every DoLogin outcome, early returns included, leaves the transfer
            // flag off.
            isDoingLocalTransfer = false;

            if (userState == UserState.Inactive)
                return;

            // Only valid from Auth; any other state throws into the caller's catch, which drops
            // the user.
            if (userState != UserState.Auth)
            {
                throw new Exception("[User::HandleCreateCharacter] User requested login while already logged in: " + sessionId +
                                    " UserId: " + userId);
            }

            // Local access list entry, looked up apart from the login server.
            AccessEntry matchingEntry = AccessListManager.GetEntry(userId);

            AccessEntry clientAccess = null;

            if (_authData != null)
            {
                // The login server's answer, built only when details arrived.
                clientAccess = new AccessEntry(_authData.UserName, _authData.GlobalAccessLevel, false);
            }

            // With authentication enabled, null auth data, as after a timeout, fails here.
            if (settings.AuthenticationEnabled && clientAccess == null)
            {
                //Player does not exist on the login server, probably hacking?
                LoginFail(
                    "Authentication error. Please double check your access code and try again. If the issue persists, please email contact@gamestudio.example.",
                    "AuthenticationError",
                    "Login server authentication failed");
                return;
            }

            // Under a whitelist, a login-server CSR or anyone with a local entry passes; everyone
            // else fails.
            if (settings.WhitelistRequired && (clientAccess == null || clientAccess.UserAccessLevel != AccessLevel.CSR) && matchingEntry == null)
            {
                //This is a blue name access restriction only - server is set to whitelist but player doesn't have access
                LoginFail(
                    "Special access is required to log into this server. Please select a different server.", "WhitelistRequired", "Region authentication failed");
                return;
            }

            //Use whichever entry is higher if we can, so certain people can be elevated to higher user access levels through the user whitelist
            //A user with neither entry logs in as a player
            accessEntry = (clientAccess != null) ? clientAccess : (matchingEntry ?? new AccessEntry("#" + userId, AccessLevel.Player, false));

            // When the login-server entry won the choice above, a local entry with a higher level
            // raises it; when the local entry was chosen, this compares it with itself and changes
            // nothing. The raise changes the new clientAccess object, not the list entry.
            if (matchingEntry != null && matchingEntry.UserAccessLevel > accessEntry.UserAccessLevel) {
                accessEntry.UserAccessLevel = matchingEntry.UserAccessLevel;
            }
            #region Access Restriction Checks
            //Some server status restrictions can leave a player in which they cannot login
            // without administrative access
            if (!CanLogin() && accessEntry.UserAccessLevel <= AccessLevel.CounselorPlus)
            {
                // Levels above CounselorPlus bypass this gate. The message only tells a full
                // server apart from one not yet accepting users.
                if (IsServerFull())
                    LoginFail("Server is full.  Please try another server or try again later.", "ServerFull", "Server is full.");
                else
                    LoginFail("The server is still starting up. Try again later.", "ServerNotReady", "Server not accepting users");
                return;
            }

            // Bans are checked after the capacity gate, so a banned user on a full server sees the
            // full-server message first.
            if (IsBannedByUserId(userId))
            {
                LoginFail("Authentication failed!  You have been banned. If this was in error, please email " + settings.ContactEmail, "BannedUser1", "Client not authorized: Banned by user Id");
                return;
            }

            if (IsBannedByIp(ipAddress))
            {
                LoginFail(
                    "Authentication failed!  You have been banned. If this was in error, please email " + settings.ContactEmail, "BannedUser2",
                    "Client not authorized: Banned by ip");
                return;
            }

            if (settings.AccessRestriction != null)
            {
                // The setting names an AccessLevel member; an unknown name makes Enum.Parse throw
                // into the caller's catch.
                var requiredAccessLevel = (AccessLevel)Enum.Parse(typeof(AccessLevel), settings.AccessRestriction);
                if (accessEntry.UserAccessLevel < requiredAccessLevel)
                {
                    LoginFail(
                        "Player login for this server is currently disabled.  Please try again later.",
                        "AccessRestriction",
                        "Client not authorized. Access restricted");
                    return;
                }
            }
            #endregion

            // Applies only to users with no local entry and an absent or Player-level login-server
            // entry.
            if (settings.ProductLevelRestriction > 0 && matchingEntry == null && (clientAccess == null || clientAccess.UserAccessLevel == AccessLevel.Player)) {
                // This server is restricted by the AccountProductLevel property, but the player doesn't have access to it yet
                // The exception is if the user is an administrator or is manually in the whitelist, in which case they have access
                int accountProductLevel = 0;
                // A missing ProductLevel property, or one TryParse rejects, counts as 0; for
                // example, a restriction of 2 fails ProductLevel "1" and also "abc".
                if (_authData != null && _authData.AccountProperties != null && _authData.AccountProperties.ContainsKey("ProductLevel")) {
                    int.TryParse(_authData.AccountProperties["ProductLevel"], out accountProductLevel);
                }
                if (accountProductLevel < settings.ProductLevelRestriction) {
                    LoginFail("You are not authorized to connect to this server. If you believe this is in error, contact the server administrator.",
                        "NotAuthorized", "Client failed ProductLevelRestriction. Product level: "+accountProductLevel);
                    return;
                }
            }

            // Logged inside the connectLog scope, like the failure and disconnect lines.
            using (new DebugLogScope("connectLog"))
            {
                //Connection is ok, log the user information
                ShardEngineDebug.DebugLog(TraceEventType.Information, "[Connect][" + ipAddress + "][" + ((accessEntry != null) ? accessEntry.UserName : ("#" + userId)) + "]");
            }

            //Check if user is already logged in
            if (IsAlreadyLoggedIn())
            {
                // The existing session is kicked, and Update's DroppingExistingUser branch
                // finishes this login once IsAlreadyLoggedIn turns false; meanwhile the client
                // gets a wait message.
                KickExistingUser();

                //Give the user just a few seconds before altering their state, allowing for their entity to be saved
                userState = UserState.DroppingExistingUser;
                cachedAuthData = _authData;
                messageSystem.SerializeAndSendMessage(sessionId, LoginWaitMessage.MessageName, new LoginWaitMessage()
                {
                    Reason = "Please wait while your currently logged in character is removed from the world"
                }, 0, MessageProcessingOptions.None);
            }
            else
            {
                OnLoginSuccess(_authData);
            }
        }

        /// <summary>
        /// Header bytes are a Base128 length-prefixed protobuf-net message; each header object is
        /// copied field by field into the client-facing type. Null bytes give null header data.
        /// </summary>
        private CharListHeaderData DeserializeCharacterHeaderData(byte[] _serializedHeaderData) {
            if(_serializedHeaderData != null) {
                using (MemoryStream stream = new MemoryStream(_serializedHeaderData)) {
                    var headerMessage = Serializer.DeserializeWithLengthPrefix<CharDBCharacterHeaderData>(stream, PrefixStyle.Base128);
                    return new CharListHeaderData() {
                        HeaderObjects = headerMessage.HeaderObjects.Select(item => { return new CharListObjectData() { ClientId = item.ClientId, Hue = item.Hue, Color = item.Color, Scale = item.Scale, Variation = item.Variation }; }).ToArray()
                    };
                }
            } else {
                return null;
            }
        }

        protected virtual void OnLoginSuccess(ClientAuthData _authData)
        {
            // Setting CharacterSelect first puts the user into Update's ping loop and into the
            // state HandleCreateCharacter requires.
            userState = UserState.CharacterSelect;

            // Properties carried by auth data replace the map by reference; without them the
            // existing map stays.
            if (_authData != null && _authData.AccountProperties != null) {
                accountProperties = _authData.AccountProperties;
            }

            //Request a character list from the character database for this user
            messageSystem.SerializeAndSendMessage(RequestCharListMessage.MessageName, new RequestCharListMessage()
            {
                UserId = userId
            }, 0, MessageProcessingOptions.None);
        }

        /// <summary>
        /// Ends a login: the client gets the reason and error code, the state becomes Inactive so
        /// Update and later login calls do nothing, a log line names the user by access list name
        /// or "#" plus user id, and the session is disconnected.
        /// </summary>
        protected virtual void LoginFail(String _clientMessage, string _clientErrorCode, String _logMessage)
        {
            messageSystem.SerializeAndSendMessage(sessionId, LoginFailedMessage.MessageName, new LoginFailedMessage()
            {
                Reason = _clientMessage,
                ErrorCode = _clientErrorCode
            }, 0, MessageProcessingOptions.None);

            userState = UserState.Inactive;

            using (new DebugLogScope("connectLog"))
            {
                var matchingEntry = AccessListManager.GetEntry(userId);
                var logMsgComplete = "[LoginFailed][" + ipAddress + "][" + ((matchingEntry != null) ? matchingEntry.UserName : ("#" + userId) )+ "]" + _logMessage;
                ShardEngineDebug.DebugLog(TraceEventType.Error, logMsgComplete);
            }

            messageSystem.DisconnectModule(sessionId, "client");

            clientConnected = false;
        }

        /// <summary>
        /// Disconnects first, then logs: an error line only when _wasError, and always a line with
        /// the session length since connectTime in the constant "c" format, such as 01:02:03.
        /// </summary>
        protected virtual void DisconnectUser(bool _wasError, string _reason)
        {
            messageSystem.DisconnectModule(sessionId, "client");

            using (new DebugLogScope("connectLog"))
            {
                AccessEntry matchingEntry = null;

                // The user id is null if login never started, so the lookup is skipped.
                if(userId != null)
                    matchingEntry = AccessListManager.GetEntry(userId);

                if (_wasError)
                {
                    ShardEngineDebug.DebugLog(TraceEventType.Error, "[Dropped][" + ipAddress + "][" + ((matchingEntry != null) ? matchingEntry.UserName : ("#" + userId)) + "]" + _reason);
                }

                TimeSpan sessionTime = DateTime.UtcNow - connectTime;
                var logMessage = String.Format("[Disconnect][" + ipAddress + "][" + ((matchingEntry != null) ? matchingEntry.UserName : ("#" + userId)) + "] SessionTime: {0:c}",
                    sessionTime);
                ShardEngineDebug.DebugLog(TraceEventType.Information, logMessage);
            }

            clientConnected = false;
        }

        /// <summary>
        /// The base logout only marks the user Inactive.
        /// </summary>
        protected virtual void CompleteLogout()
        {
            userState = UserState.Inactive;
        }

        /// <summary>
        /// The base defaults below let every user through: never full, never already logged in,
        /// always able to log in, never banned.
        /// </summary>
        protected virtual bool IsServerFull()
        {
            return false;
        }

        protected virtual bool IsAlreadyLoggedIn()
        {
            return false;
        }

        protected virtual bool IsLoginServerConnected()
        {
            return false;
        }

        protected virtual bool CanLogin()
        {
            return true;
        }

        protected virtual bool IsBannedByIp(string _ipAddress)
        {
            return false;
        }

        protected virtual bool IsBannedByUserId(string _userId)
        {
            return false;
        }

        /// <summary>
        /// Plain record of a ban: user id, IP and end time.
        /// </summary>
        public class BanEntry
        {
            public string UserID;
            public string IPAddress;
            public DateTime BanEndTime;
        }

        /// <summary>
        /// True when authentication is forced on, or when the region is not standalone and has a
        /// non-empty login server address; for example, a standalone region with authentication off
        /// gives false, and HandleLogin then logs in at once.
        /// </summary>
        protected virtual bool RequiresAuthentication()
        {
            //If authentication is overriden, or we're not standalone (don't have a login server address)...
            return settings.AuthenticationEnabled || (!settings.IsStandaloneRegion && settings.LoginServerAddress != null && settings.LoginServerAddress != "");
        }

        /// <summary>
        /// Disconnects and logs an error, then marks the user Inactive through CompleteLogout, so
        /// overrides of either run in that order.
        /// </summary>
        public virtual void DropUser(string _reason)
        {
            DisconnectUser(true, _reason);
            CompleteLogout();
        }

        /// <summary>
        /// Reports the user id and characterId, which stays 0 unless set.
        /// </summary>
        public void GetUserIdCharacterId(out string _userId, out ulong _characterId)
        {
            _userId = userId;
            _characterId = characterId;
        }

        /// <summary>
        /// The base does nothing; DoLogin calls it before waiting in DroppingExistingUser.
        /// </summary>
        protected virtual void KickExistingUser()
        {

        }
    }

}
