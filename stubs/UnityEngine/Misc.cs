// Stand-in for UnityEngine's Application, Debug, Resources and RequireComponent (the real engine is
// not available here).
using System;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Set by the host; the plug-in reads it.</summary>
        public static string persistentDataPath { get; set; } = string.Empty;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Out.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class Resources
    {
        private static Font s_Arial;

        /// <summary>The built-in font "Arial.ttf"; null for anything else.</summary>
        public static Object GetBuiltinResource(Type type, string path)
        {
            if (type != typeof(Font) || path != "Arial.ttf") return null;
            if (s_Arial == null) s_Arial = new Font { name = "Arial" };
            return s_Arial;
        }
    }

    /// <summary>Components of these types are added first when a component that requires them is added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
