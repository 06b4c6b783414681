/*
 * Turns the PowerShell host's user-interface calls into calls on the remote console behind
 * IPowerActivityDebug, which the constructor receives and every member shares. Output methods
 * choose a colour, add a stream prefix where there is one and append the newline themselves,
 * because the contract only writes raw text. Prompts write the caption and message first, then
 * read answers one line at a time, and choice prompts repeat until an answer matches. Credential
 * and secure-string prompts throw, RawUI is null and progress records are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace GalvaTro.Nintex.Debug
{
    /// <summary>
    /// Host user interface of the debug host: everything the script writes or asks goes to the
    /// debug console.
    /// </summary>
    public class PowerActivityDebugHostUI : PSHostUserInterface
    {
        /// <summary>
        /// None of the contract's operations is one-way, so each call waits for the console's
        /// reply, and a prompt's label is shown before its ReadLine is sent.
        /// </summary>
        private IPowerActivityDebug debugConsole;

        public PowerActivityDebugHostUI(IPowerActivityDebug debugConsole)
        {
            this.debugConsole = debugConsole;
        }

        /// <summary>
        /// Set by the debug host while its nested prompt runs.
        /// </summary>
        public bool NestedMode { get; set; }

        /// <summary>
        /// Each field is answered with the raw reply string, with no conversion to the field's
        /// ParameterType; if two fields share a name, the later answer replaces the earlier one.
        /// </summary>
        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            WriteCaption(caption, message);
            var result = new Dictionary<string, PSObject>();
            foreach (var description in descriptions)
            {
                debugConsole.Write(description.Name + ": ", ConsoleColor.Gray);
                result[description.Name] = new PSObject(debugConsole.ReadLine());
            }
            return result;
        }

        /// <summary>
        /// Example: labels "&amp;Yes" and "&amp;No" with default 0 show [Y] Yes  [N] No (default is
        /// "Y"): ; an empty answer returns 0, "n" or "NO" returns 1, and any other answer asks
        /// again. When two labels share a hotkey, the lower index wins.
        /// </summary>
        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            WriteCaption(caption, message);
            var prompt = new List<string>();
            for (int i = 0; i < choices.Count; i++)
            {
                var hotKey = GetHotKey(choices[i].Label);
                prompt.Add(string.Format("[{0}] {1}", hotKey, choices[i].Label.Replace("&", "")));
            }
            while (true)
            {
                // defaultChoice must index into choices, or building this prompt throws.
                debugConsole.Write(string.Join("  ", prompt) + string.Format(" (default is \"{0}\"): ", GetHotKey(choices[defaultChoice].Label)), ConsoleColor.Gray);
                // A null reply counts as empty, so a console with no more input takes the default
                // instead of looping.
                var answer = (debugConsole.ReadLine() ?? string.Empty).Trim();
                if (answer.Length == 0)
                {
                    return defaultChoice;
                }
                for (int i = 0; i < choices.Count; i++)
                {
                    if (string.Equals(answer, GetHotKey(choices[i].Label), StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(answer, choices[i].Label.Replace("&", ""), StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw new NotImplementedException();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Without a raw interface, anything that needs the cursor, buffer or window gets null.
        /// </summary>
        public override PSHostRawUserInterface RawUI
        {
            get { return null; }
        }

        public override string ReadLine()
        {
            return debugConsole.ReadLine();
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This override takes the colours first, while the contract takes the text first.
        /// </summary>
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            debugConsole.Write(value, foregroundColor, backgroundColor);
        }

        public override void Write(string value)
        {
            debugConsole.Write(value, ConsoleColor.Gray);
        }

        /// <summary>
        /// Debug and warning lines are both yellow and differ only by their prefix.
        /// </summary>
        public override void WriteDebugLine(string message)
        {
            debugConsole.Write("DEBUG: " + message + "\n", ConsoleColor.Yellow);
        }

        public override void WriteErrorLine(string value)
        {
            debugConsole.Write(value + "\n", ConsoleColor.Red);
        }

        public override void WriteLine(string value)
        {
            debugConsole.Write(value + "\n", ConsoleColor.Gray);
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }

        public override void WriteVerboseLine(string message)
        {
            debugConsole.Write("VERBOSE: " + message + "\n", ConsoleColor.Cyan);
        }

        public override void WriteWarningLine(string message)
        {
            debugConsole.Write("WARNING: " + message + "\n", ConsoleColor.Yellow);
        }

        private void WriteCaption(string caption, string message)
        {
            if (!string.IsNullOrEmpty(caption))
            {
                debugConsole.Write(caption + "\n", ConsoleColor.White);
            }
            if (!string.IsNullOrEmpty(message))
            {
                debugConsole.Write(message + "\n", ConsoleColor.Gray);
            }
        }

        /// <summary>
        /// The character after '&amp;' in a choice's label, else its first character.
        /// </summary>
        private static string GetHotKey(string label)
        {
            // Example: "&No" gives "N"; "Yes&" has nothing after '&', so its first character "Y"
            // is used; an empty label gives an empty string.
            int index = label.IndexOf('&');
            if (index >= 0 && index + 1 < label.Length)
            {
                return label.Substring(index + 1, 1);
            }
            return label.Length > 0 ? label.Substring(0, 1) : string.Empty;
        }
    }
}
