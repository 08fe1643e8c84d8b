/*
 * Supplies the shared helpers the SDK code relies on. They cover tracing to
 * System.Diagnostics.Trace in one line format, a per-plugin log file that appends lines in that
 * same format, a case-insensitive dictionary, a data-folder helper, an exception carrying an error
 * code, and reflection extensions. The reflection helpers reach private members declared on base
 * classes. They search each type from the object's own toward Object and stop at the first match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Loupedeck
{
    /// <summary>
    /// Declaration order gives Trace 0, Info 1, Warning 2 and Error 3. PluginLog passes these
    /// numbers, so reordering the members changes what its writer receives.
    /// </summary>
    public enum TraceType
    {
        Trace,
        Info,
        Warning,
        Error
    }

    public static class Tracer
    {
        public static void Trace(String message) => Write(TraceType.Trace, null, message);
        public static void Warning(String message) => Write(TraceType.Warning, null, message);
        public static void Error(String message) => Write(TraceType.Error, null, message);
        public static void Error(Exception ex, String message) => Write(TraceType.Error, ex, message);

        /// <summary>
        /// A line holds the local time to the millisecond, the type name in brackets and the
        /// message. When an exception is given, a space and its ToString follow, which includes the
        /// stack trace.
        /// </summary>
        internal static String Format(TraceType type, Exception ex, String message)
            => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {message}{(ex == null ? "" : " " + ex)}";

        /// <summary>
        /// Lines reach only the trace listeners that are registered.
        /// </summary>
        private static void Write(TraceType type, Exception ex, String message)
            => System.Diagnostics.Trace.WriteLine(Format(type, ex, message));
    }

    // The log file of one plugin, under the Loupedeck data directory.
    public class PluginLogFile
    {
        private readonly String _filePath;

        public PluginLogFile(String pluginName)
        {
            // The plugin name becomes the file name, so plugin "Example" writes
            // Logs/plugin_logs/Example.log under the data folder, the file the service tests read.
            this._filePath = Path.Combine(Helpers.GetLoupedeckDataDirectory(), "Logs", "plugin_logs", pluginName + ".log");
            // Creating the folder up front lets the first append succeed. CreateDirectory does
            // nothing if the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(this._filePath));
        }

        public void Info(String message) => this.Trace(TraceType.Info, null, message);
        public void Warning(String message) => this.Trace(TraceType.Warning, null, message);
        public void Error(String message) => this.Trace(TraceType.Error, null, message);
        public void Error(Exception ex, String message) => this.Trace(TraceType.Error, ex, message);

        public void Trace(TraceType type, Exception ex, String message)
        {
            // Locking the instance keeps lines from concurrent threads whole. Two PluginLogFile
            // objects for one plugin do not share this lock.
            lock (this)
            {
                File.AppendAllText(this._filePath, Tracer.Format(type, ex, message) + Environment.NewLine);
            }
        }
    }

    public class DictionaryNoCase<T> : Dictionary<String, T>
    {
        /// <summary>
        /// Ordinal comparison that ignores case makes "Counter" and "COUNTER" the same key.
        /// </summary>
        public DictionaryNoCase() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    public static class Helpers
    {
        public static Task StartNewTask(Action action) => Task.Run(action);

        public static String GetLoupedeckDataDirectory()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Loupedeck");
    }

    public static class IoHelpers
    {
        public static Boolean FileExists(String filePath) => File.Exists(filePath);
    }

    public enum LoupedeckErrorCodes
    {
        /// <summary>
        /// The name of this value is the ErrorCode string that HandleMessage puts into a reply.
        /// </summary>
        PluginHostSentWrongPluginMessage
    }

    public class LoupedeckException : Exception
    {
        public LoupedeckErrorCodes ErrorCode { get; }

        public LoupedeckException(String message, LoupedeckErrorCodes errorCode) : base(message) => this.ErrorCode = errorCode;
    }

    public static class ObjectExtensions
    {
        // Members declared on the type or any of its base types, private ones included.
        private const BindingFlags AllMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Returns the argument, so a check and an assignment fit in one expression.
        /// </summary>
        public static T CheckNullArgument<T>(this T argument, String argumentName) where T : class
            => argument ?? throw new ArgumentNullException(argumentName);

        /// <summary>
        /// Each type is searched with DeclaredOnly while FindMember climbs the base types. A
        /// private field of a base class is therefore found, and a name declared at two levels
        /// resolves to the most derived one.
        /// </summary>
        public static void SetFieldValue(this Object obj, String fieldName, Object value)
            => FindMember(obj.GetType(), fieldName, type => type.GetField(fieldName, AllMembers)).SetValue(obj, value);

        /// <summary>
        /// This goes through the property's setter, so a property without one throws.
        /// </summary>
        public static void SetPropertyValue(this Object obj, String propertyName, Object value)
            => FindMember(obj.GetType(), propertyName, type => type.GetProperty(propertyName, AllMembers)).SetValue(obj, value);

        /// <summary>
        /// Matches by name and argument count only, so between two overloads of the same count the
        /// first returned is called. InvokeMethod(host, "LoadPlugin") calls a parameterless
        /// LoadPlugin, and the method's own exception is rethrown unwrapped.
        /// </summary>
        public static Object InvokeMethod(this Object obj, String methodName, params Object[] arguments)
            => FindMember(obj.GetType(), methodName, type => type.GetMethods(AllMembers).FirstOrDefault(method => method.Name == methodName && method.GetParameters().Length == arguments.Length))
                .Invoke(obj, BindingFlags.DoNotWrapExceptions, null, arguments, null);

        public static Boolean IsInheritedFrom(this Type type, String baseTypeFullName)
        {
            // The search starts at the base type, so a type never counts as inherited from itself.
            // Matching by full name also accepts a type of that name from another assembly.
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.FullName == baseTypeFullName)
                {
                    return true;
                }
            }
            return false;
        }

        public static Object CreateInstanceUsingNonPublicConstructor(this Type type, Object[] arguments)
            => Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments, null);

        private static T FindMember<T>(Type type, String memberName, Func<Type, T> find) where T : MemberInfo
        {
            for (var declaringType = type; declaringType != null; declaringType = declaringType.BaseType)
            {
                if (find(declaringType) is T member)
                {
                    return member;
                }
            }
            // The error names the object's own type even though its base types were searched too.
            throw new MissingMemberException(type.FullName, memberName);
        }
    }
}
