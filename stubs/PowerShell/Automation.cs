// Stand-in for PowerShell's public types under Mono, where no engine runs. Each runspace is handed
// to the real engine in a .NET process (Engine.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString()
        {
            return BaseObject == null ? "" : BaseObject.ToString();
        }
    }

    public class ErrorRecord
    {
        public ErrorRecord(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException(string message, ErrorRecord errorRecord)
            : base(message)
        {
            ErrorRecord = errorRecord;
        }

        public ErrorRecord ErrorRecord { get; private set; }
    }

    /// <summary>
    /// Empty in this stub, unlike PowerShell's PSCredential, which carries a user name and a
    /// SecureString password.
    /// </summary>
    public sealed class PSCredential
    {
    }

    [Flags]
    public enum PSCredentialTypes
    {
        Generic = 1,
        Domain = 2,
        Default = Generic | Domain
    }

    [Flags]
    public enum PSCredentialUIOptions
    {
        None = 0,
        ValidateUserNameSyntax = 1,
        AlwaysPrompt = 2,
        ReadOnlyUserName = 3,
        Default = ValidateUserNameSyntax
    }

    public class ProgressRecord
    {
    }

    public class SessionStateProxy
    {
        readonly Runspaces.EngineRunspace runspace;

        internal SessionStateProxy(Runspaces.EngineRunspace runspace)
        {
            this.runspace = runspace;
        }

        /// <summary>
        /// The value reaches the engine as EngineChannel.Encode gives it: plain values, lists and
        /// hashtables as copies, and any other object as a reference whose members call back into
        /// this process. PowerShell, by contrast, stores the object itself.
        /// </summary>
        public void SetVariable(string name, object value)
        {
            runspace.Channel.Request("set", "name", name, "value", runspace.Channel.Encode(value));
        }

        public object GetVariable(string name)
        {
            return runspace.Channel.Decode(runspace.Channel.Request("get", "name", name));
        }
    }
}

namespace System.Management.Automation.Host
{
    public class ChoiceDescription
    {
        /// <summary>
        /// The help message is dropped here, whereas PowerShell's ChoiceDescription keeps it as
        /// HelpMessage.
        /// </summary>
        public ChoiceDescription(string label, string helpMessage)
        {
            Label = label;
        }

        public string Label { get; private set; }
    }

    public class FieldDescription
    {
        public FieldDescription(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public abstract class PSHostRawUserInterface
    {
    }

    public abstract class PSHostUserInterface
    {
        public abstract PSHostRawUserInterface RawUI { get; }
        public abstract string ReadLine();
        public abstract SecureString ReadLineAsSecureString();
        public abstract void Write(string value);
        public abstract void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value);
        public abstract void WriteLine(string value);
        public abstract void WriteErrorLine(string value);
        public abstract void WriteDebugLine(string message);
        public abstract void WriteProgress(long sourceId, ProgressRecord record);
        public abstract void WriteVerboseLine(string message);
        public abstract void WriteWarningLine(string message);
        public abstract Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions);
        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName);
        public abstract PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options);
        public abstract int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice);
    }

    public abstract class PSHost
    {
        public abstract CultureInfo CurrentCulture { get; }
        public abstract CultureInfo CurrentUICulture { get; }
        public abstract Guid InstanceId { get; }
        public abstract string Name { get; }
        public abstract PSHostUserInterface UI { get; }
        public abstract Version Version { get; }

        public virtual PSObject PrivateData
        {
            get { return null; }
        }

        public abstract void EnterNestedPrompt();
        public abstract void ExitNestedPrompt();
        public abstract void NotifyBeginApplication();
        public abstract void NotifyEndApplication();
        public abstract void SetShouldExit(int exitCode);
    }
}

namespace System.Management.Automation.Runspaces
{
    using System.Management.Automation.Host;

    [Flags]
    public enum PipelineResultTypes
    {
        None = 0,
        Output = 1,
        Error = 2,
        Warning = 3,
        Verbose = 4,
        Debug = 5,
        Information = 6,
        All = 7,
        Null = 8
    }

    public enum PSThreadOptions
    {
        Default,
        UseNewThread,
        ReuseThread,
        UseCurrentThread
    }

    public sealed class Command
    {
        internal Command(string text, bool isScript)
        {
            CommandText = text;
            IsScript = isScript;
        }

        public string CommandText { get; private set; }
        public bool IsScript { get; private set; }
        internal PipelineResultTypes MergeFrom, MergeTo;

        /// <summary>
        /// Stores any pair as given, whereas PowerShell throws for merge combinations it does not
        /// support.
        /// </summary>
        public void MergeMyResults(PipelineResultTypes myResult, PipelineResultTypes toResult)
        {
            MergeFrom = myResult;
            MergeTo = toResult;
        }
    }

    public sealed class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }

        public void Add(string command)
        {
            Add(new Command(command, false));
        }
    }

    public abstract class Pipeline : IDisposable
    {
        public CommandCollection Commands { get; } = new CommandCollection();

        public abstract Collection<PSObject> Invoke();

        public void Dispose()
        {
        }
    }

    public abstract class Runspace : IDisposable
    {
        /// <summary>
        /// Never read in this stub, whereas in PowerShell it chooses the thread a pipeline runs on.
        /// </summary>
        public PSThreadOptions ThreadOptions { get; set; }
        public abstract SessionStateProxy SessionStateProxy { get; }
        public abstract void Open();
        public abstract void Close();
        public abstract Pipeline CreatePipeline();
        public abstract Pipeline CreatePipeline(string command, bool addToHistory);
        public abstract Pipeline CreateNestedPipeline();

        public void Dispose()
        {
            Close();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(PSHost host)
        {
            return new EngineRunspace(host);
        }
    }
}
