// Stand-in for ArcMap's ArcObjects (ESRI.ArcGIS.Carto): maps, layers, bookmarks and the page layout
// as plain in-memory objects; nothing is drawn, so Refresh does nothing.
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
    public interface IDisplay { }

    public interface IActiveView
    {
        IEnvelope Extent { get; set; }
        IDisplay ScreenDisplay { get; }
        void Refresh();
    }

    public interface ILayer
    {
        string Name { get; set; }
        bool Visible { get; set; }
        IEnvelope AreaOfInterest { get; }
    }

    public interface IFeatureLayer : ILayer { IFeatureClass FeatureClass { get; set; } }
    public interface IFeatureRenderer { }
    public interface ISimpleRenderer : IFeatureRenderer { ISymbol Symbol { get; set; } }

    public interface IGeoFeatureLayer : IFeatureLayer
    {
        IFeatureRenderer Renderer { get; set; }
        bool DisplayAnnotation { get; set; }
    }

    public interface IFeatureLayerDefinition { string DefinitionExpression { get; set; } }
    public interface IFeatureSelection { ISelectionSet SelectionSet { get; } }
    public interface ILayerEffects { short Transparency { get; set; } }

    public interface IMap
    {
        string Name { get; set; }
        int LayerCount { get; }
        ILayer get_Layer(int index);
        void AddLayer(ILayer layer);
        void DeleteLayer(ILayer layer);
        double MapScale { get; set; }
    }

    public interface IMaps
    {
        int Count { get; }
        IMap this[int index] { get; }
        void Add(IMap map);
    }

    public interface ISpatialBookmark
    {
        string Name { get; set; }
        void ZoomTo(IActiveView view);
    }

    public interface IEnumSpatialBookmark
    {
        void Reset();
        ISpatialBookmark Next();
    }

    public interface IMapBookmarks
    {
        IEnumSpatialBookmark Bookmarks { get; }
        void AddBookmark(ISpatialBookmark bookmark);
    }

    public interface IElement
    {
        IGeometry Geometry { get; set; }
        void QueryBounds(IDisplay display, IEnvelope bounds);
    }

    public interface ITextElement { string Text { get; set; } }

    public interface IGraphicsContainer
    {
        void AddElement(IElement element, int zOrder);
        void Reset();
        IElement Next();
    }

    public interface IPageLayout { }

    public interface IMapDocument
    {
        string DocumentFilename { get; }
        void Save(bool useRelativePaths, bool createThumbnail);
    }

    internal sealed class ScreenDisplay : IDisplay { }

    /// <summary>The parts of a view that a map and the page layout share.</summary>
    public abstract class ViewBase : IActiveView
    {
        public IEnvelope Extent { get; set; } = new EnvelopeClass();
        public IDisplay ScreenDisplay { get; } = new ScreenDisplay();
        public void Refresh() { }
    }

    public class MapClass : ViewBase, IMap, IMapBookmarks
    {
        private readonly List<ILayer> _layers = new List<ILayer>();
        private readonly List<ISpatialBookmark> _bookmarks = new List<ISpatialBookmark>();

        public string Name { get; set; } = "Layers";
        public int LayerCount => _layers.Count;
        public ILayer get_Layer(int index) => _layers[index];
        // As in ArcMap, a new layer goes on top of the table of contents.
        public void AddLayer(ILayer layer) => _layers.Insert(0, layer);
        public void DeleteLayer(ILayer layer) => _layers.Remove(layer);
        /// <summary>
        /// Here the scale is a stored number that leaves Extent unchanged, unlike ArcMap, where
        /// setting the map scale changes the visible extent.
        /// </summary>
        public double MapScale { get; set; }

        public IEnumSpatialBookmark Bookmarks => new EnumSpatialBookmark(_bookmarks);
        public void AddBookmark(ISpatialBookmark bookmark) => _bookmarks.Add(bookmark);

        private sealed class EnumSpatialBookmark : IEnumSpatialBookmark
        {
            private readonly List<ISpatialBookmark> _items;
            private int _next;
            public EnumSpatialBookmark(List<ISpatialBookmark> items) { _items = items; }
            public void Reset() => _next = 0;
            public ISpatialBookmark Next() => _next < _items.Count ? _items[_next++] : null;
        }
    }

    public class MapsClass : IMaps
    {
        private readonly List<IMap> _maps = new List<IMap>();
        public int Count => _maps.Count;
        public IMap this[int index] => _maps[index];
        public void Add(IMap map) => _maps.Add(map);
    }

    /// <summary>A bookmark of an area of interest: zooming sets the view's extent to it.</summary>
    public class AOIBookmarkClass : ISpatialBookmark
    {
        public string Name { get; set; }
        public IEnvelope Location { get; set; }
        public void ZoomTo(IActiveView view) => view.Extent = Location;
    }

    public class PageLayoutClass : ViewBase, IPageLayout, IGraphicsContainer
    {
        private readonly List<IElement> _elements = new List<IElement>();
        private int _next;
        public void AddElement(IElement element, int zOrder) => _elements.Add(element);
        public void Reset() => _next = 0;
        public IElement Next() => _next < _elements.Count ? _elements[_next++] : null;
    }

    public class TextElementClass : IElement, ITextElement
    {
        public string Text { get; set; }
        public IGeometry Geometry { get; set; }

        /// <summary>
        /// Only an envelope geometry gives bounds in this stub, and any other geometry throws,
        /// unlike ArcMap, which measures a text element's bounds on the display.
        /// </summary>
        public void QueryBounds(IDisplay display, IEnvelope bounds)
        {
            if (!(Geometry is IEnvelope e)) throw new InvalidOperationException("The element has no geometry.");
            bounds.PutCoords(e.XMin, e.YMin, e.XMax, e.YMax);
        }
    }

    public class SimpleRendererClass : ISimpleRenderer
    {
        public ISymbol Symbol { get; set; }
    }

    public class FeatureLayerClass : IGeoFeatureLayer, IFeatureLayerDefinition, IFeatureSelection, ILayerEffects
    {
        private IFeatureClass _featureClass;

        public FeatureLayerClass() { SelectionSet = new SelectionSet(() => FeatureClass); }

        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public IEnvelope AreaOfInterest => (FeatureClass as IGeoDataset)?.Extent;
        public string DefinitionExpression { get; set; } = "";
        public ISelectionSet SelectionSet { get; }
        public short Transparency { get; set; }
        public bool DisplayAnnotation { get; set; }
        public IFeatureRenderer Renderer { get; set; }

        /// <summary>Setting the data gives the layer a simple renderer with a symbol of its geometry.</summary>
        public IFeatureClass FeatureClass
        {
            get => _featureClass;
            set
            {
                _featureClass = value;
                ISymbol symbol = value.ShapeType switch
                {
                    esriGeometryType.esriGeometryPolygon => new SimpleFillSymbolClass(),
                    esriGeometryType.esriGeometryPolyline => new SimpleLineSymbolClass(),
                    _ => new SimpleMarkerSymbolClass(),
                };
                Renderer = new SimpleRendererClass { Symbol = symbol };
            }
        }
    }

    public class RasterLayerClass : ILayer, ILayerEffects
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
        public short Transparency { get; set; }
        // The raster's cells are not read, so its extent is unknown.
        public IEnvelope AreaOfInterest { get; } = new EnvelopeClass();

        /// <summary>
        /// This stub only checks that the file exists and takes its file name, unlike ArcMap, which
        /// opens the raster dataset.
        /// </summary>
        public void CreateFromFilePath(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Raster not found: " + path, path);
            Name = Path.GetFileName(path);
        }
    }
}
