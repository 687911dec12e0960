// Stand-in for MelonLoader: the mod base class, its logger, its info attribute and the UserData folder.
using System;
using System.IO;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; set; }
        public HarmonyLib.Harmony HarmonyInstance { get; set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>A mod's logger: every line goes to the console, tagged with the mod's name.</summary>
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [WARNING] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [ERROR] {text}");
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public readonly Type SystemType;
        public readonly string Name, Version, Author;
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Built from the process's current directory here, whereas MelonLoader places UserData
        /// under the game's root folder.
        /// </summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
