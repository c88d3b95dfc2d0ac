// Stand-in for the game's application events, language tables and developer console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLoad;
        internal static void RaiseOnLoad() => onLoad?.Invoke();
    }

    /// <summary>Localized text by token; an unknown token reads as itself.</summary>
    public class Language
    {
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>(StringComparer.Ordinal);
        public Language(string name) { this.name = name; }
        public string name { get; }
        public static Language currentLanguage { get; } = new Language("en");
        public static string currentLanguageName => currentLanguage.name;

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);
        public static string GetStringFormatted(string token, params object[] args)
        {
            string format = GetString(token);
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token) =>
            token != null && stringsByToken.TryGetValue(token, out string text) ? text : token ?? string.Empty;

        public void SetStringByToken(string token, string text) => stringsByToken[token] = text;
    }

    [Flags] public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = string.Empty;
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message) { }
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;
        public CharacterMaster senderMaster => sender ? sender.master : null;
        public int Count => userArgs.Count;
        public string this[int i] => userArgs[i];
    }

    public class Console : MonoBehaviour
    {
        private sealed class ConCommand
        {
            internal ConVarFlags flags;
            internal string helpText;
            internal Action<ConCommandArgs> action;
        }

        public static Console instance { get; private set; }
        private readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>(StringComparer.OrdinalIgnoreCase);

        private void Awake() => instance = this;

        /// <summary>Registers the [ConCommand] static methods of every loaded assembly that can hold one.</summary>
        internal void RegisterCommands()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic &&
                (a == typeof(Console).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == typeof(Console).Assembly.GetName().Name))))
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        foreach (ConCommandAttribute attribute in method.GetCustomAttributes<ConCommandAttribute>())
                            concommandCatalog[attribute.commandName] = new ConCommand
                            {
                                flags = attribute.flags, helpText = attribute.helpText,
                                action = (Action<ConCommandArgs>)Delegate.CreateDelegate(typeof(Action<ConCommandArgs>), method),
                            };
            }
        }

        /// <summary>Runs one console line as this user typed it.</summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // Splits on spaces and tabs only, so a quoted argument is not kept together as it is
            // in the game's console.
            List<string> words = (cmd ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;
            if (!concommandCatalog.TryGetValue(words[0], out ConCommand command))
            {
                Debug.Log("\"" + words[0] + "\" is not a recognized ConCommand or ConVar.");
                return;
            }
            var args = new ConCommandArgs { sender = sender, commandName = words[0], userArgs = words.Skip(1).ToList() };
            // The stored flags are never checked here, so a Cheat or SenderMustBeServer command
            // runs for any sender. The game's console enforces those flags.
            try { command.action(args); }
            catch (ConCommandException e) { Debug.LogFormat("Command \"{0}\" failed: {1}", words[0], e.Message); }
        }
    }
}
