// Stand-in for ArcMap itself (ESRI.ArcGIS.Framework, ArcMapUI, Desktop.AddIns): the application with
// its window handle and document, and the host's side of the add-in framework, which ArcMap drives.
using System.IO;
using System.Text;
using ESRI.ArcGIS.Carto;

namespace ESRI.ArcGIS.Framework
{
    public interface IDocument { string Title { get; } }

    public interface IApplication
    {
        int hWnd { get; }
        IDocument Document { get; }
    }
}

namespace ESRI.ArcGIS.ArcMapUI
{
    using ESRI.ArcGIS.Framework;

    public interface IMxDocument
    {
        IMap FocusMap { get; }
        IActiveView ActiveView { get; }
        IMaps Maps { get; }
        IPageLayout PageLayout { get; }
    }

    public class MxApplication : IApplication
    {
        public int hWnd { get; } = 0x00010010;
        public IDocument Document { get; } = new MxDocument();
    }

    /// <summary>A new document: one data frame named "Layers", an empty page layout, no file yet.</summary>
    public class MxDocument : IMxDocument, IDocument, IMapDocument
    {
        public MxDocument()
        {
            Maps.Add(new MapClass());
            FocusMap = Maps[0];
        }

        public IMaps Maps { get; } = new MapsClass();
        public IMap FocusMap { get; set; }
        public IActiveView ActiveView => (IActiveView)FocusMap;
        public IPageLayout PageLayout { get; } = new PageLayoutClass();
        public string DocumentFilename { get; set; } = "";
        public string Title => DocumentFilename == "" ? "Untitled" : Path.GetFileName(DocumentFilename);

        /// <summary>Writes the data frames and their layers to the document's file.</summary>
        public void Save(bool useRelativePaths, bool createThumbnail)
        {
            var text = new StringBuilder();
            for (int i = 0; i < Maps.Count; i++)
            {
                text.AppendLine("DataFrame: " + Maps[i].Name);
                for (int j = 0; j < Maps[i].LayerCount; j++)
                    text.AppendLine("  Layer: " + Maps[i].get_Layer(j).Name);
            }
            File.WriteAllText(DocumentFilename, text.ToString());
        }
    }
}

namespace ESRI.ArcGIS.Desktop.AddIns
{
    /// <summary>An add-in extension; the host starts it with its hook and shuts it down.</summary>
    public abstract class Extension
    {
        protected object Hook { get; private set; }
        protected virtual void OnStartup() { }
        protected virtual void OnShutdown() { }

        public void Startup(object hook)
        {
            Hook = hook;
            OnStartup();
        }

        public void Shutdown() => OnShutdown();
    }

    /// <summary>An add-in button; the host sets its caption from the manifest, updates and clicks it.</summary>
    public abstract class Button
    {
        public string Caption { get; set; }
        public bool Enabled { get; set; }
        protected virtual void OnUpdate() { }
        protected virtual void OnClick() { }
        public void Update() => OnUpdate();
        public void Click() => OnClick();
    }
}
