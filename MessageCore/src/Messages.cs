using System;
using System.Collections.Generic;
using System.Diagnostics;
using CoreUtil;
using ProtoBuf;

namespace MessageCore
{
    public enum MessageProcessingOptions
    {
        None,
    }

    public class Message
    {
        public string Name;
        public byte[] Data;
    }

    public class IncomingMessage
    {
        // The session the message came in on; null for a message sent locally
        public string SessionId;
        public Message Message;
    }

    /// <summary>
    /// The first frame on every session: the sender's module name and the message namespaces it
    /// handles. It is sent again when the sender's modules change.
    /// </summary>
    [ProtoContract]
    internal class ModuleAnnouncement
    {
        internal const string c_messageName = "MessageCore.ModuleAnnouncement";

        [ProtoMember(1)]
        public string ModuleName;
        [ProtoMember(2)]
        public string[] Namespaces;
    }

    /// <summary>
    /// Handlers by message name and a queue of received messages, filled by the module that owns
    /// the listener and run on the thread that calls ProcessMessages.
    /// </summary>
    public class SubmoduleMessageListener
    {
        private Dictionary<string, Action<IncomingMessage>> handlers = new Dictionary<string, Action<IncomingMessage>>();
        private Queue<Action> pending = new Queue<Action>();

        public void RegisterHandler(string _messageName, Action<IncomingMessage> _handler)
        {
            lock (handlers)
            {
                handlers[_messageName] = _handler;
            }
        }

        public void QueueMessage(IncomingMessage _message)
        {
            QueueAction(() => Dispatch(_message));
        }

        protected void QueueAction(Action _action)
        {
            lock (pending)
            {
                pending.Enqueue(_action);
            }
        }

        /// <summary>
        /// Runs every queued message; an exception from a handler passes out to the caller.
        /// </summary>
        public void ProcessMessages()
        {
            while (true)
            {
                Action next;
                lock (pending)
                {
                    if (pending.Count == 0)
                    {
                        return;
                    }
                    next = pending.Dequeue();
                }
                next();
            }
        }

        private void Dispatch(IncomingMessage _message)
        {
            Action<IncomingMessage> handler;
            lock (handlers)
            {
                handlers.TryGetValue(_message.Message.Name, out handler);
            }

            if (handler != null)
            {
                handler(_message);
            }
            else
            {
                ShardEngineDebug.DebugLog(TraceEventType.Warning, "[SubmoduleMessageListener::Dispatch] No handler for message: " + _message.Message.Name);
            }
        }
    }

    /// <summary>
    /// A module of a MessageSystem: it receives the messages of its namespaces and the opening and
    /// closing of sessions, queued until ProcessMessages runs them.
    /// </summary>
    public class MessageModule : SubmoduleMessageListener
    {
        public string Name;
        public List<string> Namespaces;
        public ThreadShutdownState ShutdownState = new ThreadShutdownState();

        protected MessageSystem messageSystem;

        public MessageSystem MessageSystem
        {
            get { return messageSystem; }
        }

        public MessageModule(MessageSystem _messageSystem, string _name, List<string> _namespaces)
        {
            messageSystem = _messageSystem;
            Name = _name;
            Namespaces = _namespaces;
        }

        internal void QueueConnect(string _sessionId, string _moduleName)
        {
            QueueAction(() => OnModuleConnect(_sessionId, _moduleName));
        }

        internal void QueueDisconnect(string _sessionId, string _moduleName)
        {
            QueueAction(() => OnModuleDisconnect(_sessionId, _moduleName));
        }

        protected virtual void OnModuleConnect(string _sessionId, string _moduleName)
        {
        }

        protected virtual void OnModuleDisconnect(string _sessionId, string _moduleName)
        {
        }
    }
}
