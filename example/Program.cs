// Plays ArcMap's part for the add-in and no more: reads Config.esriaddinx, loads the library, starts
// the extension with the application as its hook, creates and updates the buttons, clicks the ones
// named on the command line, and shuts the extension down.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Framework;

public static class AddInHost
{
    private static readonly XNamespace Ns = "http://schemas.esri.com/Desktop/AddIns";

    /// <summary>Loads the add-in in addInDir, starts its auto-loaded extensions with app as the hook,
    /// and creates its buttons with their manifest captions.</summary>
    public static (List<Extension> Extensions, List<Button> Buttons) Load(string addInDir, IApplication app)
    {
        XElement addIn = XDocument.Load(Path.Combine(addInDir, "Config.esriaddinx")).Root.Element(Ns + "AddIn");
        Assembly library = Assembly.LoadFrom(Path.Combine(addInDir, (string)addIn.Attribute("library")));
        string prefix = (string)addIn.Attribute("namespace") + ".";
        XElement arcMap = addIn.Element(Ns + "ArcMap");
        object Create(XElement e) => Activator.CreateInstance(library.GetType(prefix + (string)e.Attribute("class"), true));

        var extensions = arcMap.Element(Ns + "Extensions").Elements(Ns + "Extension")
            .Where(e => (bool?)e.Attribute("autoLoad") == true).Select(e => (Extension)Create(e)).ToList();
        foreach (Extension extension in extensions) extension.Startup(app);

        var buttons = new List<Button>();
        foreach (XElement e in arcMap.Element(Ns + "Commands").Elements(Ns + "Button"))
        {
            var button = (Button)Create(e);
            button.Caption = (string)e.Attribute("caption");
            buttons.Add(button);
        }
        return (extensions, buttons);
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        var app = new MxApplication();
        var (extensions, buttons) = AddInHost.Load(AppDomain.CurrentDomain.BaseDirectory, app);
        Console.WriteLine("Toolboxes added: " + string.Join(", ", ESRI.ArcGIS.Geoprocessor.Geoprocessor.Toolboxes));

        foreach (Button button in buttons)
        {
            button.Update();
            Console.WriteLine($"{button.GetType().Name}: \"{button.Caption}\" Enabled={button.Enabled}");
        }

        foreach (string name in args)
        {
            Button button = buttons.FirstOrDefault(b => b.GetType().Name == name);
            if (button == null) { Console.WriteLine($"Click {name}: no such button"); continue; }
            try
            {
                button.Click();
                button.Update();
                Console.WriteLine($"Click {name}: done; caption now \"{button.Caption}\"");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Click {name}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        foreach (Extension extension in extensions) extension.Shutdown();
    }
}
