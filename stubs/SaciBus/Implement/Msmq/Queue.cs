// Replaces the SACI platform's MSMQ bus (SaciBus.Implement.Msmq): an in-process queue per name. Send queues the work of the
// sending method "X"; asking for a message's result dequeues the queued work in order and runs it through the sender's "X_worker".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SaciBus.Implement.Msmq
{
    public class Message
    {
        public string guid { get; set; }
        public string label { get; set; }
        public string body { get; set; }
        internal Dictionary<string, object> parameters;
        internal Type sender;
    }

    public class Queue
    {
        private static readonly object _sync = new object();
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<Message>> _queues = new ConcurrentDictionary<string, ConcurrentQueue<Message>>();
        private static readonly ConcurrentDictionary<string, string> _queueOfMessage = new ConcurrentDictionary<string, string>();
        private static readonly ConcurrentDictionary<string, Message> _results = new ConcurrentDictionary<string, Message>();
        private readonly string _name;

        public Queue(string name)
        {
            _name = name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Guid Send(Dictionary<string, object> parameters)
        {
            Guid guid = Guid.NewGuid();
            Message message = new Message
            {
                guid = guid.ToString(),
                label = _name,
                parameters = parameters,
                sender = new StackFrame(1).GetMethod().DeclaringType
            };
            _queueOfMessage[message.guid] = _name;
            _queues.GetOrAdd(_name, n => new ConcurrentQueue<Message>()).Enqueue(message);
            return guid;
        }

        public Message GetResultMessage(string guid)
        {
            lock (_sync)
            {
                string queueName;
                if (!_queueOfMessage.TryGetValue(guid, out queueName))
                {
                    throw new Exception("The message " + guid + " is not in any queue");
                }
                Message result;
                Message next;
                while (!_results.TryRemove(guid, out result) && _queues[queueName].TryDequeue(out next))
                {
                    Process(next);
                }
                _queueOfMessage.TryRemove(guid, out queueName);
                return result;
            }
        }

        private static void Process(Message message)
        {
            try
            {
                object worker = Activator.CreateInstance(message.sender);
                MethodInfo method = message.sender.GetMethod(message.label + "_worker");
                message.body = Convert.ToString(method.Invoke(worker, new object[] { message.parameters }));
            }
            catch (TargetInvocationException ex)
            {
                message.body = ex.InnerException.Message;
            }
            _results[message.guid] = message;
        }
    }
}
