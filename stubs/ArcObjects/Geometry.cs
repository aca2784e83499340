// Stand-in for ArcMap's ArcObjects (ESRI.ArcGIS.Geometry): envelopes as plain values.
namespace ESRI.ArcGIS.Geometry
{
    public enum esriGeometryType
    {
        esriGeometryNull = 0,
        esriGeometryPoint = 1,
        esriGeometryMultipoint = 2,
        esriGeometryPolyline = 3,
        esriGeometryPolygon = 4,
    }

    public interface ISpatialReference
    {
        int FactoryCode { get; }
    }

    public interface IGeometry
    {
        ISpatialReference SpatialReference { get; set; }
    }

    public interface IEnvelope : IGeometry
    {
        double XMin { get; set; }
        double YMin { get; set; }
        double XMax { get; set; }
        double YMax { get; set; }
        void PutCoords(double xMin, double yMin, double xMax, double yMax);
    }

    public class EnvelopeClass : IEnvelope
    {
        /// <summary>
        /// New envelopes here start at all-zero coordinates, while a new ArcObjects envelope starts
        /// empty.
        /// </summary>
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }
        public ISpatialReference SpatialReference { get; set; }

        public void PutCoords(double xMin, double yMin, double xMax, double yMax)
        {
            XMin = xMin; YMin = yMin; XMax = xMax; YMax = yMax;
        }
    }
}
