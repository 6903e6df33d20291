// Stand-in for the mod loader (Everest): modules and their settings, how a module is registered
// (settings made from SettingsType, key bindings from DefaultButtonBinding, then Load), key
// bindings, the setting attributes, the logger, and the dialog lookup that gives menu labels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod
{
    public class EverestModuleMetadata
    {
        public string Name;
    }

    public class EverestModuleSettings { }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata;
        public EverestModuleSettings _Settings;
        public virtual Type SettingsType => null;

        public abstract void Load();
        public abstract void Unload();

        /// <summary>
        /// In this stub the default section holds only the header and the key bindings; Everest's
        /// own default also builds items for the settings' other properties, such as on/off options
        /// for bools.
        /// </summary>
        public virtual void CreateModMenuSection(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot)
        {
            CreateModMenuSectionHeader(menu, inGame, snapshot);
            CreateModMenuSectionKeyBindings(menu, inGame, snapshot);
        }

        protected void CreateModMenuSectionHeader(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot) =>
            menu.Add(new TextMenu.SubHeader(Metadata.Name));

        protected void CreateModMenuSectionKeyBindings(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot)
        {
            foreach (PropertyInfo prop in SettingsType.GetProperties().Where(p => p.PropertyType == typeof(ButtonBinding)))
                menu.Add(new TextMenu.KeyBinding(Dialog.Clean(prop.GetCustomAttribute<SettingNameAttribute>()?.Name ?? prop.Name),
                    (ButtonBinding)prop.GetValue(_Settings)));
        }
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new();

        // What the loader does with a mod named in everest.yaml once its DLL is loaded.
        public static void Register(EverestModule module, string name)
        {
            module.Metadata = new EverestModuleMetadata { Name = name };
            if (module.SettingsType != null)
            {
                module._Settings = (EverestModuleSettings)Activator.CreateInstance(module.SettingsType);
                foreach (PropertyInfo prop in module.SettingsType.GetProperties().Where(p => p.PropertyType == typeof(ButtonBinding)))
                {
                    var binding = new ButtonBinding();
                    Keys key = prop.GetCustomAttribute<DefaultButtonBindingAttribute>()?.Key ?? Keys.None;
                    if (key != Keys.None) binding.Keys.Add(key);
                    prop.SetValue(module._Settings, binding);
                }
            }
            Modules.Add(module);
            module.Load();
        }
    }

    public class ButtonBinding
    {
        public readonly List<Keys> Keys = new();

        public bool Check => Keys.Any(MInput.Held.Contains);
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingIgnoreAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingNameAttribute : Attribute
    {
        public readonly string Name;

        public SettingNameAttribute(string name) => Name = name;
    }

    // The gamepad button is not simulated here; only the key is bound.
    [AttributeUsage(AttributeTargets.Property)]
    public class DefaultButtonBindingAttribute : Attribute
    {
        public readonly Keys Key;

        public DefaultButtonBindingAttribute(int button, Keys key) => Key = key;
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        private static readonly Dictionary<string, LogLevel> minimumLevels = new();

        public static void SetLogLevel(string tag, LogLevel minimumLevel) => minimumLevels[tag] = minimumLevel;

        public static void Log(LogLevel level, string tag, string message)
        {
            if (level >= minimumLevels.GetValueOrDefault(tag, LogLevel.Info))
                Console.WriteLine($"({level}) [{tag}] {message}");
        }
    }
}

namespace Celeste
{
    public static class Dialog
    {
        private static readonly Dictionary<string, string> lines = new();

        // Reads a mod's Dialog file: "KEY= text" lines, '#' starting a comment.
        public static void Load(string path)
        {
            foreach (string line in File.ReadLines(path).Where(l => !l.StartsWith('#') && l.Contains('=')))
                lines[line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim();
        }

        public static string Clean(string name) => lines.GetValueOrDefault(name, "{" + name + "}");
    }
}
