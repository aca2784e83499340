// Stand-in for ArcMap's ArcObjects (ESRI.ArcGIS.Display): colours and simple symbols as plain values.
namespace ESRI.ArcGIS.Display
{
    public interface IColor { }

    public interface IRgbColor : IColor
    {
        int Red { get; set; }
        int Green { get; set; }
        int Blue { get; set; }
    }

    public class RgbColorClass : IRgbColor
    {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
    }

    public interface ISymbol { }

    public interface ISimpleFillSymbol : ISymbol { IColor Color { get; set; } }
    public interface ISimpleLineSymbol : ISymbol { IColor Color { get; set; } }
    public interface ISimpleMarkerSymbol : ISymbol { IColor Color { get; set; } }

    public class SimpleFillSymbolClass : ISimpleFillSymbol { public IColor Color { get; set; } = new RgbColorClass(); }
    public class SimpleLineSymbolClass : ISimpleLineSymbol { public IColor Color { get; set; } = new RgbColorClass(); }
    public class SimpleMarkerSymbolClass : ISimpleMarkerSymbol { public IColor Color { get; set; } = new RgbColorClass(); }
}
