// Starts the mod as the loader does and drives it from typed commands, one a line.
using System;
using System.Globalization;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework.Input;

namespace FurinaTransform.Example
{
    public static class Program
    {
        private const string Commands = "commands: menu | set <item label> <value> | bind <key> | hold <seconds> | release <seconds> | air | ground | die | unload";

        public static void Main(string[] args)
        {
            // SMH+ is registered unless --no-smh is given; the tests start this program that way
            // to see the mod alone.
            World.Boot(!args.Contains("--no-smh"));
            var world = new World();
            // ReadLine gives null at the end of input, so ending the piped input ends the loop and
            // the program.
            for (string line; (line = Console.ReadLine()) != null;)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                switch (words[0])
                {
                    case "menu":
                        foreach (TextMenu.Item item in World.Menu().Items)
                            Console.WriteLine(item.Value == "" ? $"  {item.Label}" : $"  {item.Label}: {item.Value}");
                        break;
                    // Every word between the command and the last one forms the label: "set Hold
                    // Time 7" looks up "Hold Time" with the value "7".
                    case "set" when words.Length > 2:
                        string value = words[^1];
                        switch (World.Find(string.Join(" ", words[1..^1])))
                        {
                            // Any value other than exactly "on" turns the option off.
                            case TextMenu.OnOff onOff: onOff.Select(value == "on"); break;
                            case TextMenu.Slider slider: slider.Select(int.Parse(value)); break;
                            // Reached when no item has the label (Find gives null) and for items
                            // that are neither on/off nor slider, such as Swap Form.
                            default: Console.WriteLine("no such option"); break;
                        }
                        break;
                    case "bind" when words.Length == 2:
                        world.Bind(Enum.Parse<Keys>(words[1], true));
                        break;
                    // The when clause guards both names; with a missing or extra word, either one
                    // falls through to the usage line.
                    case "hold" or "release" when words.Length == 2:
                        world.Press(words[0] == "hold", float.Parse(words[1], CultureInfo.InvariantCulture));
                        break;
                    case "air":
                        world.Player.Position.Y = -24f;
                        break;
                    case "ground":
                        world.Player.Position.Y = 0f;
                        break;
                    case "die":
                        world.Player.Dead = true;
                        break;
                    case "unload":
                        // Each module's Unload runs, but the modules stay listed, so the menu
                        // still builds their sections.
                        foreach (EverestModule module in Everest.Modules) module.Unload();
                        break;
                    default:
                        Console.WriteLine(Commands);
                        break;
                }
                Console.WriteLine(world.Status());
            }
        }
    }
}
