// Stand-in for ArcMap's ArcObjects (ESRI.ArcGIS.Geodatabase, DataSourcesFile, DataSourcesGDB):
// shapefiles are read for real with NetTopologySuite; where clauses are System.Data expressions.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf;

namespace ESRI.ArcGIS.Geodatabase
{
    public enum esriFieldType
    {
        esriFieldTypeSmallInteger = 0,
        esriFieldTypeInteger = 1,
        esriFieldTypeSingle = 2,
        esriFieldTypeDouble = 3,
        esriFieldTypeString = 4,
        esriFieldTypeDate = 5,
        esriFieldTypeOID = 6,
        esriFieldTypeGeometry = 7,
        esriFieldTypeBlob = 8,
    }

    public interface IField
    {
        string Name { get; }
        string AliasName { get; }
        esriFieldType Type { get; }
        int Length { get; }
    }

    public interface IFields
    {
        int FieldCount { get; }
        IField get_Field(int index);
    }

    public interface IRow
    {
        IFields Fields { get; }
        object get_Value(int index);
    }

    public interface IFeature : IRow { }
    public interface ICursor { IRow NextRow(); }
    public interface IFeatureCursor { IFeature NextFeature(); }
    public interface IQueryFilter { string WhereClause { get; set; } }
    public interface IGeoDataset { IEnvelope Extent { get; } }
    public interface IWorkspace { }
    public interface IFeatureWorkspace { IFeatureClass OpenFeatureClass(string name); }
    public interface IGPMessages { }

    public interface ISelectionSet
    {
        int Count { get; }
        void Search(IQueryFilter queryFilter, bool recycling, out ICursor cursor);
    }

    public interface IFeatureClass
    {
        string AliasName { get; }
        IFields Fields { get; }
        esriGeometryType ShapeType { get; }
        IFeatureCursor Search(IQueryFilter filter, bool recycling);
    }

    public class QueryFilterClass : IQueryFilter
    {
        public string WhereClause { get; set; } = "";
    }

    internal sealed class Field : IField
    {
        public Field(string name, esriFieldType type, int length) { Name = name; Type = type; Length = length; }
        public string Name { get; }
        public string AliasName => Name;
        public esriFieldType Type { get; }
        public int Length { get; }
    }

    internal sealed class Fields : IFields
    {
        private readonly IList<IField> _fields;
        public Fields(IList<IField> fields) { _fields = fields; }
        public int FieldCount => _fields.Count;
        public IField get_Field(int index) => _fields[index];
    }

    internal sealed class Feature : IFeature
    {
        private readonly object[] _values;
        public Feature(IFields fields, object[] values) { Fields = fields; _values = values; }
        public IFields Fields { get; }
        public object get_Value(int index) => _values[index];
    }

    internal sealed class FeatureCursor : IFeatureCursor, ICursor
    {
        private readonly IEnumerator<IFeature> _rows;
        public FeatureCursor(IEnumerable<IFeature> rows) { _rows = rows.GetEnumerator(); }
        public IFeature NextFeature() => _rows.MoveNext() ? _rows.Current : null;
        public IRow NextRow() => NextFeature();
    }

    /// <summary>The selection of a feature layer: object ids of its feature class.</summary>
    public class SelectionSet : ISelectionSet
    {
        private readonly Func<IFeatureClass> _featureClass;
        public SelectionSet(Func<IFeatureClass> featureClass) { _featureClass = featureClass; }
        public List<int> ObjectIds { get; } = new List<int>();
        public int Count => ObjectIds.Count;

        public void Search(IQueryFilter queryFilter, bool recycling, out ICursor cursor)
        {
            var rows = new List<IFeature>();
            IFeatureCursor all = _featureClass().Search(queryFilter, recycling);
            for (IFeature f; (f = all.NextFeature()) != null;)
                if (ObjectIds.Contains((int)f.get_Value(0))) rows.Add(f);
            cursor = new FeatureCursor(rows);
        }
    }

    /// <summary>A shapefile read whole: FID, Shape, then the dBASE fields.</summary>
    internal sealed class ShapefileFeatureClass : IFeatureClass, IGeoDataset
    {
        private readonly List<object[]> _rows = new List<object[]>();

        public ShapefileFeatureClass(string shpPath)
        {
            if (!File.Exists(shpPath)) throw new FileNotFoundException("Shapefile not found: " + shpPath, shpPath);
            AliasName = Path.GetFileNameWithoutExtension(shpPath);
            using (var reader = Shapefile.OpenRead(shpPath))
            {
                ShapeType = reader.ShapeType.IsPoint() ? esriGeometryType.esriGeometryPoint
                          : reader.ShapeType.IsMultiPoint() ? esriGeometryType.esriGeometryMultipoint
                          : reader.ShapeType.IsPolyLine() ? esriGeometryType.esriGeometryPolyline
                          : reader.ShapeType.IsPolygon() ? esriGeometryType.esriGeometryPolygon
                          : esriGeometryType.esriGeometryNull;
                var box = reader.BoundingBox;
                Extent = new EnvelopeClass();
                if (!box.IsNull) Extent.PutCoords(box.MinX, box.MinY, box.MaxX, box.MaxY);

                var fields = new List<IField>
                {
                    new Field("FID", esriFieldType.esriFieldTypeOID, 4),
                    new Field("Shape", esriFieldType.esriFieldTypeGeometry, 0),
                };
                foreach (var f in reader.Fields)
                    fields.Add(new Field(f.Name, TypeOf(f), f.Length));
                Fields = new Fields(fields);

                int oid = 0;
                while (reader.Read(out bool deleted))
                {
                    if (deleted) { oid++; continue; }
                    // The Shape value is a NetTopologySuite geometry, not the ArcObjects IGeometry
                    // that ArcMap returns for a shape field.
                    var row = new List<object> { oid++, reader.Geometry };
                    for (int i = 0; i < reader.Fields.Count; i++)
                        row.Add(reader.Fields[i].Value ?? DBNull.Value);
                    _rows.Add(row.ToArray());
                }
            }
        }

        public string AliasName { get; }
        public IFields Fields { get; }
        public esriGeometryType ShapeType { get; }
        public IEnvelope Extent { get; }

        /// <summary>
        /// The recycling flag is ignored: every row gets a new feature object, whereas an
        /// ArcObjects recycling cursor reuses one object.
        /// </summary>
        public IFeatureCursor Search(IQueryFilter filter, bool recycling)
        {
            IEnumerable<object[]> rows = _rows;
            if (!string.IsNullOrEmpty(filter?.WhereClause))
            {
                // The attribute columns go into a DataTable so that its expression engine applies
                // the where clause; its rows stand in the order of the records.
                var table = new DataTable();
                var columns = Enumerable.Range(0, Fields.FieldCount)
                    .Where(i => Fields.get_Field(i).Type != esriFieldType.esriFieldTypeGeometry).ToList();
                foreach (int i in columns)
                    table.Columns.Add(Fields.get_Field(i).Name, ClrType(Fields.get_Field(i).Type));
                foreach (object[] record in _rows)
                    table.Rows.Add(columns.Select(i => record[i]).ToArray());
                rows = table.Select(filter.WhereClause).Select(dr => _rows[table.Rows.IndexOf(dr)]).ToList();
            }
            return new FeatureCursor(rows.Select(v => (IFeature)new Feature(Fields, v)).ToList());
        }

        private static esriFieldType TypeOf(NetTopologySuite.IO.Esri.Dbf.Fields.DbfField f) => f.FieldType switch
        {
            DbfType.Character or DbfType.Logical => esriFieldType.esriFieldTypeString,
            DbfType.Date => esriFieldType.esriFieldTypeDate,
            DbfType.Numeric when f.NumericScale == 0 && f.Length <= 9 => esriFieldType.esriFieldTypeInteger,
            _ => esriFieldType.esriFieldTypeDouble,
        };

        private static Type ClrType(esriFieldType t) => t switch
        {
            esriFieldType.esriFieldTypeOID or esriFieldType.esriFieldTypeInteger => typeof(int),
            esriFieldType.esriFieldTypeDouble => typeof(double),
            esriFieldType.esriFieldTypeDate => typeof(DateTime),
            _ => typeof(string),
        };
    }
}

namespace ESRI.ArcGIS.DataSourcesFile
{
    using ESRI.ArcGIS.Geodatabase;

    public class ShapefileWorkspaceFactoryClass
    {
        public IWorkspace OpenFromFile(string fileName, int hWnd)
        {
            if (!Directory.Exists(fileName)) throw new DirectoryNotFoundException("Folder not found: " + fileName);
            return new ShapefileWorkspace(fileName);
        }

        private sealed class ShapefileWorkspace : IWorkspace, IFeatureWorkspace
        {
            private readonly string _folder;
            public ShapefileWorkspace(string folder) { _folder = folder; }
            public IFeatureClass OpenFeatureClass(string name) =>
                new ShapefileFeatureClass(Path.Combine(_folder, name + ".shp"));
        }
    }
}

namespace ESRI.ArcGIS.DataSourcesGDB
{
    using ESRI.ArcGIS.Geodatabase;

    public class FileGDBWorkspaceFactoryClass
    {
        public IWorkspace OpenFromFile(string fileName, int hWnd) =>
            throw new NotSupportedException(
                "File geodatabase '" + fileName + "' cannot be opened here: this stand-in for ArcMap reads shapefiles only.");
    }
}
