// The example host: boots the stand-in game with a plugins folder, lets the stand-in chainloader
// load VikingsVillage.dll (and OtherMods.dll with --mods), then passes each input line to the host.
// dotnet run --project example -- [--root DIR] [--mods] [--dedicated] [--guest] [SCRIPT]
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "root"), script = null;
        bool mods = false, dedicated = false, guest = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length) root = Path.GetFullPath(args[++i]);
            else if (args[i] == "--mods") mods = true;
            else if (args[i] == "--dedicated") dedicated = true;
            else if (args[i] == "--guest") guest = true;
            else script = args[i];
        }
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "VikingsVillage.dll"), Path.Combine(plugins, "VikingsVillage.dll"), true);
        string others = Path.Combine(AppContext.BaseDirectory, "OtherMods.dll");
        if (mods && File.Exists(others)) File.Copy(others, Path.Combine(plugins, "OtherMods.dll"), true);
        else File.Delete(Path.Combine(plugins, "OtherMods.dll"));

        Host.Boot(root, dedicated, guest);
        using (TextReader input = script != null ? new StreamReader(script) : System.Console.In)
        {
            string line;
            while ((line = input.ReadLine()) != null)
                if (!Host.Line(line)) break;
        }
        Host.Quit();
        return 0;
    }
}
