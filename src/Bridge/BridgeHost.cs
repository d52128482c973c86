/*
 * Turns JSON requests from the page into calls on the registered contract interfaces, and turns
 * results, errors and events back into JSON. Receive only queues a message; the pipe worker takes
 * messages in arrival order, reads "id", "service", "method" and "args", invokes the method by
 * reflection and waits on any returned task. It then replies with {"id", "result"} or {"id",
 * "error"}. Events go out as {"event", "data"}. Every outgoing message is serialized on the worker
 * and then posted to the SynchronizationContext, where whichever transport is attached at that
 * moment sends it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Nucleus.Bridge
{
    /// <summary>
    /// Runs the page's calls on the registered contract services, in order on one background
    /// thread (the pipe worker), and sends replies and events to the attached transport on the
    /// thread of the given SynchronizationContext.
    /// </summary>
    public sealed class BridgeHost
    {
        /// <summary>
        /// Register accepts only interfaces in this namespace, and ComputeContractHash covers every
        /// interface in it. Adding or changing a contract method therefore changes ContractHash.
        /// </summary>
        public const string ContractsNamespace = "Nucleus.Bridge.Contracts";

        /// <summary>
        /// Outgoing messages are posted here, and the transport is read on this context's thread,
        /// not on the worker.
        /// </summary>
        private readonly SynchronizationContext sync;
        /// <summary>
        /// May be null; Log then drops every entry.
        /// </summary>
        private readonly Action<BridgeLogEntry> log;
        /// <summary>
        /// Converts incoming args to parameter types and turns results and event data into tokens,
        /// so custom converters in the settings apply both ways.
        /// </summary>
        private readonly JsonSerializer serializer;
        /// <summary>
        /// Keyed by the interface's short Name, e.g. "ISessionService", which a request's "service"
        /// field must match. The pair keeps the interface so that methods are looked up on the
        /// contract, not on the implementing class.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyValuePair<Type, object>> services =
            new ConcurrentDictionary<string, KeyValuePair<Type, object>>();
        /// <summary>
        /// Unbounded queue between Receive, which may be called from any thread, and the single
        /// worker. It is never completed, so the worker waits on it for the life of the process.
        /// </summary>
        private readonly BlockingCollection<string> inbox = new BlockingCollection<string>();
        /// <summary>
        /// Volatile because Attach and Detach may write it on one thread while posted callbacks
        /// read it on the sync thread.
        /// </summary>
        private volatile IBridgeTransport transport;

        public BridgeHost(SynchronizationContext sync, Action<BridgeLogEntry> log, JsonSerializerSettings serializerSettings)
        {
            this.sync = sync;
            this.log = log;
            // Null settings fall back to Json.NET defaults.
            serializer = JsonSerializer.Create(serializerSettings ?? new JsonSerializerSettings());
            Events = new BridgeEvents(this);
            // Depends only on the assembly's types, so it stays the same for the whole process.
            ContractHash = ComputeContractHash();
            // Background, so it does not keep the process alive. It is started last, so Events,
            // the serializer and the hash are set before any message is handled.
            new Thread(PipeWorker) { IsBackground = true, Name = "Bridge pipe worker" }.Start();
        }

        /// <summary>Hex SHA-256 of the signatures of every contract interface.</summary>
        public string ContractHash { get; }

        public BridgeEvents Events { get; }

        public void Register<T>(T service)
        {
            Type contract = typeof(T);
            if (!contract.IsInterface || contract.Namespace != ContractsNamespace)
            {
                throw new ArgumentException(contract + " is not an interface of " + ContractsNamespace + ".");
            }

            // T is fixed when the call is compiled, so Register<ISessionService>(impl) keys by the
            // contract. Registering the same interface again replaces the earlier service.
            services[contract.Name] = new KeyValuePair<Type, object>(contract, service);
        }

        /// <summary>Attaches the transport; at most one is attached, a new one replaces the old.</summary>
        public void Attach(IBridgeTransport newTransport)
        {
            // Messages delivered after this go to the new transport; the old one gets nothing
            // more.
            transport = newTransport;
            Log(BridgeLogLevel.Information, "Transport attached.", null);
        }

        public void Detach(IBridgeTransport oldTransport)
        {
            // Compares references, so a late Detach from a transport that was already replaced
            // leaves the current one attached.
            if (transport == oldTransport)
            {
                transport = null;
                Log(BridgeLogLevel.Information, "Transport detached.", null);
            }
        }

        /// <summary>Takes one message of the page; it runs later on the pipe worker.</summary>
        public void Receive(string json)
        {
            // Returns at once. Messages run one at a time in the order added, so a slow or
            // blocking call delays every later one.
            inbox.Add(json);
        }

        internal void Publish(string name, object data)
        {
            Log(BridgeLogLevel.Verbose, "Event " + name + ".", null);
            // An event carries no "id", which sets it apart from a reply.
            Send(new JObject { ["event"] = name, ["data"] = ToToken(data) });
        }

        private void PipeWorker()
        {
            // Blocks while the queue is empty. Handle answers parse, lookup and call failures
            // itself instead of throwing them here.
            foreach (string json in inbox.GetConsumingEnumerable())
            {
                Handle(json);
            }
        }

        private void Handle(string json)
        {
            // Declared before the try so the outer catch can still answer a message whose id was
            // read before it failed. If parsing fails, id stays null and no reply is sent.
            JToken id = null;
            try
            {
                var request = JObject.Parse(json);
                id = request["id"];
                // A missing field becomes "", which matches no entry, so the request is refused as
                // unknown instead of throwing.
                string serviceName = (string)request["service"] ?? "";
                string methodName = (string)request["method"] ?? "";
                string name = serviceName + "." + methodName;
                KeyValuePair<Type, object> service;
                // GetMethod matches a public method by exact, case-sensitive name. An overloaded
                // name throws AmbiguousMatchException, which the outer catch reports as a bad
                // message.
                MethodInfo method = services.TryGetValue(serviceName, out service) ? service.Key.GetMethod(methodName) : null;
                if (method == null)
                {
                    Refuse(id, "Unknown service or method " + name + ".");
                    return;
                }

                // A missing or non-array "args" counts as no arguments.
                var args = request["args"] as JArray ?? new JArray();
                ParameterInfo[] parameters = method.GetParameters();
                // The argument count must match exactly and optional parameters get no defaults;
                // e.g. Start(gameId, players) needs exactly two args.
                if (args.Count != parameters.Length)
                {
                    Refuse(id, name + " takes " + parameters.Length + " argument(s), not " + args.Count + ".");
                    return;
                }

                Log(BridgeLogLevel.Verbose, "Call " + name + " (id " + id + ").", null);
                object result;
                try
                {
                    // Each JSON arg is converted by position to its parameter's type. A conversion
                    // error thrown here is caught below and answered as a call failure, not as a
                    // bad message.
                    result = method.Invoke(service.Value,
                        parameters.Select((p, i) => args[i].ToObject(p.ParameterType, serializer)).ToArray());
                    var task = result as Task;
                    if (task != null)
                    {
                        // Blocks the worker until the task completes. A faulted task rethrows its
                        // own exception here, so it is reported like a synchronous throw.
                        task.GetAwaiter().GetResult();
                        // Reads Result by reflection when the task's runtime type is generic;
                        // otherwise the reply carries null.
                        result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                    }
                }
                catch (Exception ex)
                {
                    // Reflection wraps whatever the service throws. Unwrapping it sends the page
                    // the service's own message, e.g. "A session is already running.".
                    Exception error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    Log(BridgeLogLevel.Error, name + " failed", error);
                    Reply(id, "error", error.Message);
                    return;
                }

                // Outside the inner try, so if the result cannot be serialized, the outer catch
                // answers "Bad message".
                Reply(id, "result", result);
            }
            catch (Exception ex)
            {
                // Reached for malformed JSON, ambiguous method names and failed replies.
                Refuse(id, "Bad message: " + ex.Message);
            }
        }

        /// <summary>
        /// Used for requests refused before any service code runs. These are logged as warnings,
        /// while failures inside a service are logged as errors.
        /// </summary>
        private void Refuse(JToken id, string message)
        {
            Log(BridgeLogLevel.Warning, message, null);
            Reply(id, "error", message);
        }

        private void Reply(JToken id, string kind, object value)
        {
            // A request without an id, or with a JSON null id, gets no reply, though its refusal
            // or failure is still logged.
            if (id != null && id.Type != JTokenType.Null)
            {
                // The id is echoed back as a token, so a numeric id stays a number and a string id
                // stays a string.
                Send(new JObject { ["id"] = id, [kind] = ToToken(value) });
            }
        }

        private JToken ToToken(object value)
        {
            // Null becomes JSON null directly; any other value goes through the host's serializer.
            return value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
        }

        private void Send(JObject message)
        {
            // The tokens were made with the serializer, so its converters have already run.
            string json = message.ToString(Formatting.None);
            // WebView2 is called on the UI thread; without a transport the message is dropped.
            sync.Post(_ => transport?.Send(json), null);
        }

        private void Log(BridgeLogLevel level, string message, Exception exception)
        {
            log?.Invoke(new BridgeLogEntry(level, message, exception));
        }

        /// <summary>
        /// Each method gives one line "Interface.FullName.Method(ParamType,...):ReturnType", e.g.
        /// "Nucleus.Bridge.Contracts.IWindowService.Minimize():System.Void". The ordinal sort makes
        /// the result independent of the order reflection returns.
        /// </summary>
        private static string ComputeContractHash()
        {
            var signatures = typeof(BridgeHost).Assembly.GetTypes()
                .Where(t => t.IsInterface && t.Namespace == ContractsNamespace)
                .SelectMany(t => t.GetMethods().Select(m => t.FullName + "." + m.Name + "("
                    + string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName)) + "):"
                    + m.ReturnType.FullName))
                .OrderBy(s => s, StringComparer.Ordinal);
            using (var sha = SHA256.Create())
            {
                // The lines are joined with "\n" and hashed as UTF-8; each byte becomes two
                // lowercase hex digits, giving 64 characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", signatures)));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
