// Stand-in's engine side: the real PowerShell engine (Microsoft.PowerShell.SDK) in a .NET process
// started by the Mono-side System.Management.Automation stand-in, one per runspace. It speaks
// line-delimited JSON on standard input/output: the Mono side opens the runspace, sets and gets
// variables and invokes pipelines; the engine hands its host calls (Write*, ReadLine,
// PromptForChoice, nested prompts) and the calls on Mono objects back, nesting as deep as needed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text.Json.Nodes;

namespace PowerShellEngine
{
    /// <summary>
    /// The "close" request ends the whole engine process with exit code 0 after closing the
    /// runspace. A real Runspace.Close only closes the runspace and leaves the process running.
    /// </summary>
    public static class Program
    {
        internal static Runspace Runspace;
        static readonly Dictionary<long, Pipeline> pipelines = new Dictionary<long, Pipeline>();
        static long nextPipeline;

        public static void Main()
        {
            Channel.Serve(Handle);
        }

        static JsonNode Handle(JsonObject request)
        {
            switch ((string)request["op"])
            {
                case "open":
                    Runspace = RunspaceFactory.CreateRunspace(new EngineHost((string)request["name"]));
                    Runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                    Runspace.Open();
                    return null;
                case "set":
                    Runspace.SessionStateProxy.SetVariable((string)request["name"], Values.Decode(request["value"]));
                    return null;
                case "get":
                    return Values.Encode(Runspace.SessionStateProxy.GetVariable((string)request["name"]));
                case "pipeline":
                    // A nested pipeline takes no command text here. The "command" and
                    // "addToHistory" fields are read only for a top-level pipeline, and a
                    // top-level pipeline without "command" starts empty.
                    var pipeline = (bool)request["nested"] ? Runspace.CreateNestedPipeline()
                        : request["command"] == null ? Runspace.CreatePipeline()
                        : Runspace.CreatePipeline((string)request["command"], (bool)request["addToHistory"]);
                    pipelines[++nextPipeline] = pipeline;
                    return new JsonObject
                    {
                        ["id"] = nextPipeline,
                        ["commands"] = new JsonArray(pipeline.Commands.Select(c => (JsonNode)new JsonObject { ["text"] = c.CommandText, ["script"] = c.IsScript }).ToArray())
                    };
                case "invoke":
                    return Invoke(request);
                case "close":
                    Runspace.Close();
                    Environment.Exit(0);
                    return null;
                default:
                    throw new InvalidOperationException("Unknown request " + request["op"]);
            }
        }

        static JsonNode Invoke(JsonObject request)
        {
            var id = (long)request["pipeline"];
            var pipeline = pipelines[id];
            pipelines.Remove(id);
            try
            {
                foreach (JsonObject command in (JsonArray)request["add"])
                {
                    pipeline.Commands.Add(new Command((string)command["text"], (bool)command["script"]));
                }
                foreach (JsonObject merge in (JsonArray)request["merge"])
                {
                    pipeline.Commands[(int)merge["index"]].MergeMyResults(
                        (PipelineResultTypes)(int)merge["from"], (PipelineResultTypes)(int)merge["to"]);
                }
                // Output crosses to the Mono side as the JSON form from Values.Encode, not as live
                // objects. Any type that Encode does not list arrives only as its ToString text.
                var output = pipeline.Invoke();
                return new JsonArray(output.Select(Values.Encode).ToArray());
            }
            catch (RuntimeException ex)
            {
                // Only RuntimeException carries an ErrorRecord. Any other exception passes through
                // unchanged, and Channel.Answer then reports its message in place of the record
                // text.
                throw new EngineError(ex.Message, ex.ErrorRecord.ToString());
            }
            finally
            {
                pipeline.Dispose();
            }
        }
    }

    /// <summary>A failure to hand back: the message and, for the engine's own errors, the ErrorRecord text.</summary>
    public class EngineError : Exception
    {
        public EngineError(string message, string record)
            : base(message)
        {
            Record = record;
        }

        public string Record { get; }
    }

    /// <summary>The host the engine sees; every call goes back to the Mono-side host.</summary>
    class EngineHost : PSHost
    {
        readonly string name;
        readonly EngineUI ui = new EngineUI();
        readonly Guid id = Guid.NewGuid();

        public EngineHost(string name)
        {
            this.name = name;
        }

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
        public override Guid InstanceId => id;
        public override string Name => name;
        public override PSHostUserInterface UI => ui;
        public override Version Version => new Version(1, 0);
        public override void EnterNestedPrompt() => Channel.Host("EnterNestedPrompt");
        public override void ExitNestedPrompt() => Channel.Host("ExitNestedPrompt");
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
        public override void SetShouldExit(int exitCode) { }
    }

    class EngineUI : PSHostUserInterface
    {
        /// <summary>
        /// This host has no raw UI.
        /// </summary>
        public override PSHostRawUserInterface RawUI => null;
        public override string ReadLine() => (string)Channel.UI("ReadLine");
        /// <summary>
        /// Secure reads and both PromptForCredential overloads always throw NotSupportedException,
        /// so script calls that need them fail in this host.
        /// </summary>
        public override SecureString ReadLineAsSecureString() => throw new NotSupportedException("The workflow host reads no secure strings.");
        public override void Write(string value) => Channel.UI("Write", value);
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => Channel.UI("WriteColored", (int)foregroundColor, (int)backgroundColor, value);
        public override void WriteLine(string value) => Channel.UI("WriteLine", value);
        /// <summary>
        /// A coloured WriteLine is sent as the same "WriteColored" call as a coloured Write, with
        /// "\n" appended to the text.
        /// </summary>
        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => Channel.UI("WriteColored", (int)foregroundColor, (int)backgroundColor, value + "\n");
        public override void WriteErrorLine(string value) => Channel.UI("WriteErrorLine", value);
        public override void WriteDebugLine(string message) => Channel.UI("WriteDebugLine", message);
        public override void WriteVerboseLine(string message) => Channel.UI("WriteVerboseLine", message);
        public override void WriteWarningLine(string message) => Channel.UI("WriteWarningLine", message);
        /// <summary>
        /// Progress records are dropped here and never reach the Mono side.
        /// </summary>
        public override void WriteProgress(long sourceId, ProgressRecord record) { }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            var answers = (JsonObject)Channel.UI("Prompt", caption, message, new JsonArray(descriptions.Select(d => (JsonNode)d.Name).ToArray()));
            // Every answer comes back as a string wrapped in a PSObject, whatever type its
            // FieldDescription names.
            return answers.ToDictionary(a => a.Key, a => new PSObject((string)a.Value));
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            var list = new JsonArray(choices.Select(c => (JsonNode)new JsonArray((JsonNode)c.Label, (JsonNode)c.HelpMessage)).ToArray());
            return (int)Channel.UI("PromptForChoice", caption, message, list, defaultChoice);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName) =>
            throw new NotSupportedException("The workflow host prompts for no credentials.");

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options) =>
            throw new NotSupportedException("The workflow host prompts for no credentials.");
    }

    /// <summary>What a call back into the Mono process gave: its value, or the message it failed with.</summary>
    public class BridgeResult
    {
        public bool Failed { get; set; }
        public string Message { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Calls on the stand-ins of Mono objects; their script members call these.</summary>
    public static class Bridge
    {
        public static BridgeResult Call(long reference, string name, object[] args) =>
            Run(() => Channel.Request(new JsonObject { ["op"] = "call", ["ref"] = reference, ["name"] = name, ["args"] = new JsonArray((args ?? new object[0]).Select(Values.Encode).ToArray()) }));

        public static BridgeResult Get(long reference, string name) =>
            Run(() => Channel.Request(new JsonObject { ["op"] = "get", ["ref"] = reference, ["name"] = name }));

        public static BridgeResult Set(long reference, string name, object value) =>
            Run(() => Channel.Request(new JsonObject { ["op"] = "set", ["ref"] = reference, ["name"] = name, ["value"] = Values.Encode(value) }));

        static BridgeResult Run(Func<JsonNode> call)
        {
            try
            {
                return new BridgeResult { Value = Values.Decode(call()) };
            }
            catch (Exception ex)
            {
                return new BridgeResult { Failed = true, Message = ex.Message };
            }
        }
    }

    /// <summary>Values crossing the process boundary: plain values by value, Mono objects by reference.</summary>
    static class Values
    {
        static readonly Dictionary<long, PSObject> proxies = new Dictionary<long, PSObject>();

        public static JsonNode Encode(object value)
        {
            if (value is PSObject ps)
            {
                if (ps.Properties["__MonoReference"] is PSPropertyInfo reference)
                {
                    return new JsonObject { ["t"] = "ref", ["v"] = (long)reference.Value };
                }
                if (ps.BaseObject is PSCustomObject)
                {
                    return new JsonObject { ["t"] = "ps", ["v"] = ps.ToString() };
                }
                return new JsonObject { ["t"] = "wrap", ["v"] = Encode(ps.BaseObject) };
            }
            switch (value)
            {
                case null: return null;
                case string s: return new JsonObject { ["t"] = "s", ["v"] = s };
                case bool b: return new JsonObject { ["t"] = "b", ["v"] = b };
                // int and long get separate tags, so Decode restores the same numeric type rather
                // than widening.
                case int i: return new JsonObject { ["t"] = "i", ["v"] = i };
                case long l: return new JsonObject { ["t"] = "l", ["v"] = l };
                case double d: return new JsonObject { ["t"] = "d", ["v"] = d };
                case decimal m: return new JsonObject { ["t"] = "m", ["v"] = m.ToString(CultureInfo.InvariantCulture) };
                case DateTime dt: return new JsonObject { ["t"] = "dt", ["v"] = dt.ToString("o") };
                case Guid g: return new JsonObject { ["t"] = "g", ["v"] = g.ToString() };
                // Any IList, including an array, becomes "arr". Decode turns "arr" back into
                // object[], so typed lists and arrays lose their element type.
                case IList list: return new JsonObject { ["t"] = "arr", ["v"] = new JsonArray(list.Cast<object>().Select(Encode).ToArray()) };
                case IDictionary map: return new JsonObject { ["t"] = "map", ["v"] = new JsonArray(map.Keys.Cast<object>().Select(k => (JsonNode)new JsonArray(Encode(k), Encode(map[k]))).ToArray()) };
                default: return new JsonObject { ["t"] = "ps", ["v"] = value.ToString() };
            }
        }

        public static object Decode(JsonNode node)
        {
            if (node == null)
            {
                return null;
            }
            var v = node["v"];
            switch ((string)node["t"])
            {
                case "s": return (string)v;
                case "b": return (bool)v;
                case "i": return (int)v;
                case "l": return (long)v;
                case "d": return (double)v;
                case "m": return decimal.Parse((string)v, CultureInfo.InvariantCulture);
                case "dt": return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "g": return Guid.Parse((string)v);
                case "arr": return ((JsonArray)v).Select(Decode).ToArray();
                case "map": return new Hashtable(((JsonArray)v).ToDictionary(pair => Decode(pair[0]), pair => Decode(pair[1])));
                case "wrap": return new PSObject(Decode(v));
                case "ps": return new PSObject((string)v);
                case "ref": return Proxy((long)v, (string)node["type"], (JsonArray)node["methods"], (JsonArray)node["properties"]);
                default: throw new InvalidOperationException("Unknown value " + node.ToJsonString());
            }
        }

        /// <summary>A stand-in for a Mono object whose methods and properties call back into the Mono process.</summary>
        static PSObject Proxy(long reference, string type, JsonArray methods, JsonArray properties)
        {
            // One PSObject is kept per Mono reference and is never removed, so decoding the same
            // reference twice gives the same object.
            if (proxies.TryGetValue(reference, out var known))
            {
                return known;
            }
            var proxy = new PSObject();
            proxy.TypeNames.Insert(0, type);
            proxy.Properties.Add(new PSNoteProperty("__MonoReference", reference));
            foreach (var method in methods.Select(m => (string)m).Distinct())
            {
                proxy.Methods.Add(new PSScriptMethod(method, ScriptBlock.Create(
                    $"$r = [PowerShellEngine.Bridge]::Call({reference}, '{method}', $args); if ($r.Failed) {{ throw $r.Message }}; $r.Value")));
            }
            foreach (var property in properties.Select(p => (string)p))
            {
                proxy.Properties.Add(new PSScriptProperty(property,
                    ScriptBlock.Create($"$r = [PowerShellEngine.Bridge]::Get({reference}, '{property}'); if ($r.Failed) {{ throw $r.Message }}; $r.Value"),
                    ScriptBlock.Create($"$r = [PowerShellEngine.Bridge]::Set({reference}, '{property}', $args[0]); if ($r.Failed) {{ throw $r.Message }}")));
            }
            proxies[reference] = proxy;
            return proxy;
        }
    }

    /// <summary>
    /// The JSON line channel. A side waiting for its answer serves the other side's requests meanwhile,
    /// so calls nest both ways on one thread.
    /// </summary>
    static class Channel
    {
        static long nextId;
        static Func<JsonObject, JsonNode> handler;

        public static void Serve(Func<JsonObject, JsonNode> handle)
        {
            handler = handle;
            Console.InputEncoding = System.Text.Encoding.UTF8;
            while (true)
            {
                var message = Read();
                if (message == null)
                {
                    return;
                }
                Answer(message);
            }
        }

        public static JsonNode UI(string method, params JsonNode[] args) =>
            Request(new JsonObject { ["op"] = "ui", ["method"] = method, ["args"] = new JsonArray(args) });

        public static void Host(string method) =>
            Request(new JsonObject { ["op"] = "host", ["method"] = method });

        public static JsonNode Request(JsonObject request)
        {
            var id = ++nextId;
            request["id"] = id;
            Write(request);
            while (true)
            {
                var message = Read() ?? throw new InvalidOperationException("The Mono process closed the channel.");
                if (message["re"] != null && (long)message["re"] == id)
                {
                    if (message["error"] != null)
                    {
                        throw new InvalidOperationException((string)message["error"]);
                    }
                    return message["value"]?.DeepClone();
                }
                Answer(message);
            }
        }

        static void Answer(JsonObject request)
        {
            var answer = new JsonObject { ["re"] = (long)request["id"] };
            try
            {
                answer["value"] = handler(request);
            }
            catch (Exception ex)
            {
                answer["error"] = ex.Message;
                answer["record"] = ex is EngineError e ? e.Record : ex.Message;
            }
            Write(answer);
        }

        static JsonObject Read()
        {
            var line = Console.In.ReadLine();
            return line == null ? null : (JsonObject)JsonNode.Parse(line);
        }

        static void Write(JsonObject message)
        {
            Console.Out.Write(message.ToJsonString() + "\n");
            Console.Out.Flush();
        }
    }
}
