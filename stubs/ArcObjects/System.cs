// Stand-in for ArcMap's ArcObjects (ESRI.ArcGIS.esriSystem): plain in-memory arrays.
using System.Collections.Generic;

namespace ESRI.ArcGIS.esriSystem
{
    public interface IArray
    {
        int Count { get; }
        object get_Element(int index);
        void Add(object element);
    }

    public interface IVariantArray
    {
        int Count { get; }
        object get_Element(int index);
        void Add(object element);
    }

    public interface ITrackCancel { }

    public class ArrayClass : IArray
    {
        private readonly List<object> _items = new List<object>();
        public int Count => _items.Count;
        public object get_Element(int index) => _items[index];
        public void Add(object element) => _items.Add(element);
    }

    public class VarArrayClass : ArrayClass, IVariantArray { }
}
