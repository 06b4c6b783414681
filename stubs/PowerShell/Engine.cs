// Stand-in's Mono side of a runspace: starts the real engine (stubs/PowerShellEngine, a .NET 10
// program named by POWERSHELL_ENGINE) and talks to it in line-delimited JSON. The engine's host
// calls come back to the project's PSHost; objects that are not plain values reach scripts as
// stand-ins whose members call back here.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation.Host;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace System.Management.Automation.Runspaces
{
    internal sealed class EngineRunspace : Runspace
    {
        readonly PSHost host;
        readonly SessionStateProxy proxy;
        internal EngineChannel Channel;

        internal EngineRunspace(PSHost host)
        {
            this.host = host;
            proxy = new SessionStateProxy(this);
        }

        public override SessionStateProxy SessionStateProxy
        {
            get { return proxy; }
        }

        /// <summary>
        /// PowerShell's runspace runs in the same process. Opening here instead launches a separate
        /// engine program through the dotnet command, and it fails with InvalidOperationException
        /// when POWERSHELL_ENGINE is unset, empty or names no existing file.
        /// </summary>
        public override void Open()
        {
            var engine = Environment.GetEnvironmentVariable("POWERSHELL_ENGINE");
            if (string.IsNullOrEmpty(engine) || !File.Exists(engine))
            {
                throw new InvalidOperationException("POWERSHELL_ENGINE does not name the built PowerShell engine (stubs/PowerShellEngine).");
            }
            Channel = new EngineChannel(engine, host);
            Channel.Request("open", "name", host.Name);
        }

        /// <summary>
        /// Ends the engine process: it is sent a close message and killed if it has not exited
        /// within 10 seconds.
        /// </summary>
        public override void Close()
        {
            if (Channel != null)
            {
                Channel.Close();
                Channel = null;
            }
        }

        public override Pipeline CreatePipeline()
        {
            return new EnginePipeline(this, false, null, false);
        }

        public override Pipeline CreatePipeline(string command, bool addToHistory)
        {
            return new EnginePipeline(this, false, command, addToHistory);
        }

        public override Pipeline CreateNestedPipeline()
        {
            return new EnginePipeline(this, true, null, false);
        }
    }

    internal sealed class EnginePipeline : Pipeline
    {
        readonly EngineRunspace runspace;
        readonly long id;
        readonly int created;

        /// <summary>
        /// The pipeline is created in the engine at once, so in this stub the runspace must already
        /// be open. Before Open, Channel is null and creation throws NullReferenceException.
        /// </summary>
        internal EnginePipeline(EngineRunspace runspace, bool nested, string command, bool addToHistory)
        {
            this.runspace = runspace;
            var answer = (Dictionary<string, object>)runspace.Channel.Request("pipeline", "nested", nested, "command", command, "addToHistory", addToHistory);
            id = Convert.ToInt64(answer["id"]);
            foreach (Dictionary<string, object> c in (ArrayList)answer["commands"])
            {
                Commands.Add(new Command((string)c["text"], (bool)c["script"]));
            }
            created = Commands.Count;
        }

        /// <summary>
        /// Results are decoded copies of the engine's reply rather than the engine's own objects. A
        /// list arrives as an object array, a text value tagged "ps" arrives as a PSObject around
        /// that string, and only references to objects first passed from this process come back as
        /// the same objects.
        /// </summary>
        public override Collection<PSObject> Invoke()
        {
            var added = Commands.Skip(created).Select(c => new Dictionary<string, object> { { "text", c.CommandText }, { "script", c.IsScript } }).ToArray();
            var merges = Commands.Select((c, i) => new { c, i }).Where(x => x.c.MergeFrom != PipelineResultTypes.None)
                .Select(x => new Dictionary<string, object> { { "index", x.i }, { "from", (int)x.c.MergeFrom }, { "to", (int)x.c.MergeTo } }).ToArray();
            // An error the engine reports surfaces here as a single RuntimeException whose
            // ErrorRecord holds only the engine's text, not the specific exception types
            // PowerShell's Invoke throws.
            var output = (ArrayList)runspace.Channel.Request("invoke", "pipeline", id, "add", added, "merge", merges);
            var result = new Collection<PSObject>();
            foreach (var item in output)
            {
                var value = runspace.Channel.Decode(item);
                result.Add(value as PSObject ?? new PSObject(value));
            }
            return result;
        }
    }

    /// <summary>The JSON line channel to one engine process; requests nest both ways on one thread.</summary>
    internal sealed class EngineChannel
    {
        readonly Process process;
        readonly PSHost host;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Dictionary<long, object> objects = new Dictionary<long, object>();
        long nextId;

        internal EngineChannel(string engine, PSHost host)
        {
            this.host = host;
            var start = new ProcessStartInfo("dotnet", "\"" + engine + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            process = Process.Start(start);
            process.StandardInput.AutoFlush = true;
        }

        internal object Request(string op, params object[] fields)
        {
            var id = ++nextId;
            var request = new Dictionary<string, object> { { "op", op }, { "id", id } };
            for (int i = 0; i < fields.Length; i += 2)
            {
                request[(string)fields[i]] = fields[i + 1];
            }
            Write(request);
            while (true)
            {
                var message = Read();
                if (message == null)
                {
                    throw new InvalidOperationException("The PowerShell engine has ended.");
                }
                if (message.ContainsKey("re") && Convert.ToInt64(message["re"]) == id)
                {
                    if (message.ContainsKey("error"))
                    {
                        throw new RuntimeException((string)message["error"], new ErrorRecord((string)message["record"]));
                    }
                    object value;
                    return message.TryGetValue("value", out value) ? value : null;
                }
                Answer(message);
            }
        }

        internal void Close()
        {
            Write(new Dictionary<string, object> { { "op", "close" }, { "id", ++nextId } });
            if (!process.WaitForExit(10000))
            {
                process.Kill();
            }
        }

        void Answer(Dictionary<string, object> request)
        {
            var answer = new Dictionary<string, object> { { "re", request["id"] } };
            try
            {
                answer["value"] = Handle(request);
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                answer["error"] = ex.Message;
            }
            Write(answer);
        }

        object Handle(Dictionary<string, object> request)
        {
            var args = request.ContainsKey("args") ? ((ArrayList)request["args"]).ToArray() : new object[0];
            switch ((string)request["op"])
            {
                case "ui":
                    return HandleUI((string)request["method"], args);
                case "host":
                    if ((string)request["method"] == "EnterNestedPrompt")
                    {
                        host.EnterNestedPrompt();
                    }
                    else
                    {
                        host.ExitNestedPrompt();
                    }
                    return null;
                case "call":
                    return Encode(CallMethod(objects[Convert.ToInt64(request["ref"])], (string)request["name"], args.Select(Decode).ToArray()));
                case "get":
                    var target = objects[Convert.ToInt64(request["ref"])];
                    return Encode(target.GetType().GetProperty((string)request["name"]).GetValue(target, null));
                case "set":
                    var owner = objects[Convert.ToInt64(request["ref"])];
                    var property = owner.GetType().GetProperty((string)request["name"]);
                    property.SetValue(owner, ConvertTo(Decode(request["value"]), property.PropertyType), null);
                    return null;
                default:
                    throw new InvalidOperationException("Unknown request " + request["op"]);
            }
        }

        object HandleUI(string method, object[] args)
        {
            var ui = host.UI;
            switch (method)
            {
                case "ReadLine":
                    return ui.ReadLine();
                case "Write":
                    ui.Write((string)args[0]);
                    return null;
                case "WriteColored":
                    ui.Write((ConsoleColor)Convert.ToInt32(args[0]), (ConsoleColor)Convert.ToInt32(args[1]), (string)args[2]);
                    return null;
                case "WriteLine":
                    ui.WriteLine((string)args[0]);
                    return null;
                case "WriteErrorLine":
                    ui.WriteErrorLine((string)args[0]);
                    return null;
                case "WriteDebugLine":
                    ui.WriteDebugLine((string)args[0]);
                    return null;
                case "WriteVerboseLine":
                    ui.WriteVerboseLine((string)args[0]);
                    return null;
                case "WriteWarningLine":
                    ui.WriteWarningLine((string)args[0]);
                    return null;
                case "Prompt":
                    var fields = new Collection<FieldDescription>();
                    foreach (string name in (ArrayList)args[2])
                    {
                        fields.Add(new FieldDescription(name));
                    }
                    // Each answer reaches the engine as a string, since every PSObject the host
                    // returns is reduced to its ToString text. In PowerShell, the caller receives
                    // the PSObjects themselves.
                    return ui.Prompt((string)args[0], (string)args[1], fields).ToDictionary(f => f.Key, f => f.Value == null ? null : f.Value.ToString());
                case "PromptForChoice":
                    var choices = new Collection<ChoiceDescription>();
                    foreach (ArrayList choice in (ArrayList)args[2])
                    {
                        choices.Add(new ChoiceDescription((string)choice[0], (string)choice[1]));
                    }
                    return ui.PromptForChoice((string)args[0], (string)args[1], choices, Convert.ToInt32(args[3]));
                // Host calls not listed above, such as credential prompts, secure reads and
                // progress, are answered to the engine with an error, even though
                // PSHostUserInterface declares them.
                default:
                    throw new InvalidOperationException("Unknown host call " + method);
            }
        }

        static object CallMethod(object target, string name, object[] args)
        {
            foreach (var method in target.GetType().GetMethods().Where(m => m.Name == name && m.GetParameters().Length == args.Length))
            {
                var parameters = method.GetParameters();
                try
                {
                    var converted = args.Select((a, i) => ConvertTo(a, parameters[i].ParameterType)).ToArray();
                    return method.Invoke(target, converted);
                }
                catch (InvalidCastException)
                {
                }
                catch (FormatException)
                {
                }
            }
            throw new MissingMethodException(target.GetType().FullName, name);
        }

        static object ConvertTo(object value, Type type)
        {
            var ps = value as PSObject;
            if (ps != null && !type.IsInstanceOfType(ps))
            {
                value = ps.BaseObject;
            }
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, value);
            }
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, Globalization.CultureInfo.InvariantCulture);
        }

        static bool IsPlain(object value)
        {
            return value is string || value is bool || value is int || value is long || value is double || value is decimal ||
                value is DateTime || value is Guid || value is Enum;
        }

        /// <summary>Plain values, lists and hashtables by value; any other object by a reference the engine turns into a calling stand-in.</summary>
        internal object Encode(object value)
        {
            if (value == null)
            {
                return null;
            }
            var ps = value as PSObject;
            if (ps != null)
            {
                return new Dictionary<string, object> { { "t", "wrap" }, { "v", Encode(ps.BaseObject) } };
            }
            if (value is Enum)
            {
                return new Dictionary<string, object> { { "t", "i" }, { "v", Convert.ToInt32(value) } };
            }
            if (IsPlain(value))
            {
                var kind = value is string ? "s" : value is bool ? "b" : value is int ? "i" : value is long ? "l" : value is double ? "d"
                    : value is decimal ? "m" : value is DateTime ? "dt" : "g";
                var text = value is decimal ? ((decimal)value).ToString(Globalization.CultureInfo.InvariantCulture)
                    : value is DateTime ? ((DateTime)value).ToString("o") : value is Guid ? value.ToString() : value;
                return new Dictionary<string, object> { { "t", kind }, { "v", text } };
            }
            var list = value as IList;
            if (list != null)
            {
                return new Dictionary<string, object> { { "t", "arr" }, { "v", list.Cast<object>().Select(Encode).ToArray() } };
            }
            var table = value as Hashtable;
            if (table != null)
            {
                return new Dictionary<string, object> { { "t", "map" }, { "v", table.Keys.Cast<object>().Select(k => new[] { Encode(k), Encode(table[k]) }).ToArray() } };
            }
            var id = objects.FirstOrDefault(o => ReferenceEquals(o.Value, value)).Key;
            if (id == 0)
            {
                id = objects.Count + 1;
                objects[id] = value;
            }
            var type = value.GetType();
            return new Dictionary<string, object>
            {
                { "t", "ref" }, { "v", id }, { "type", type.FullName },
                { "methods", type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => !m.IsSpecialName).Select(m => m.Name).Distinct().ToArray() },
                { "properties", type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name).ToArray() }
            };
        }

        internal object Decode(object encoded)
        {
            var node = encoded as Dictionary<string, object>;
            if (node == null)
            {
                return null;
            }
            var v = node["v"];
            switch ((string)node["t"])
            {
                case "s": return (string)v;
                case "b": return (bool)v;
                case "i": return Convert.ToInt32(v);
                case "l": return Convert.ToInt64(v);
                case "d": return Convert.ToDouble(v);
                case "m": return decimal.Parse((string)v, Globalization.CultureInfo.InvariantCulture);
                case "dt": return DateTime.Parse((string)v, Globalization.CultureInfo.InvariantCulture, Globalization.DateTimeStyles.RoundtripKind);
                case "g": return new Guid((string)v);
                case "arr": return ((ArrayList)v).Cast<object>().Select(Decode).ToArray();
                case "map":
                    var table = new Hashtable();
                    foreach (ArrayList pair in (ArrayList)v)
                    {
                        table[Decode(pair[0])] = Decode(pair[1]);
                    }
                    return table;
                case "wrap": return new PSObject(Decode(v));
                case "ps": return new PSObject((string)v);
                case "ref": return objects[Convert.ToInt64(v)];
                default: throw new InvalidOperationException("Unknown value " + node["t"]);
            }
        }

        void Write(Dictionary<string, object> message)
        {
            process.StandardInput.Write(json.Serialize(message) + "\n");
        }

        Dictionary<string, object> Read()
        {
            var line = process.StandardOutput.ReadLine();
            return line == null ? null : json.Deserialize<Dictionary<string, object>>(line);
        }
    }
}
