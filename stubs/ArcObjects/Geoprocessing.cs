// Stand-in for ArcMap's ArcObjects (ESRI.ArcGIS.Geoprocessor, Geoprocessing, GeoprocessingUI):
// nothing runs and no dialog shows; what they are given is kept where a host or a test can read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Geoprocessor
{
    public class Geoprocessor
    {
        /// <summary>Every toolbox added, in order.</summary>
        public static List<string> Toolboxes { get; } = new List<string>();

        /// <summary>Every tool executed with its arguments, in order.</summary>
        public static List<(string Tool, object[] Args)> Executed { get; } = new List<(string, object[])>();

        public bool OverwriteOutput { get; set; }

        public void AddToolbox(string toolbox) => Toolboxes.Add(toolbox);

        public object Execute(string name, IVariantArray parameters, ITrackCancel trackCancel)
        {
            Executed.Add((name, Enumerable.Range(0, parameters.Count).Select(parameters.get_Element).ToArray()));
            return null;
        }
    }
}

namespace ESRI.ArcGIS.Geoprocessing
{
    public interface IGPTool
    {
        string Name { get; }
        IArray ParameterInfo { get; }
    }
}

namespace ESRI.ArcGIS.GeoprocessingUI
{
    using ESRI.ArcGIS.Geoprocessing;

    public interface IGPToolCommandHelper2
    {
        IGPTool Tool { get; }
        void SetToolByName(string toolboxPath, string toolName);
        void InvokeModal(int hWnd, IArray parameters, out bool ok, out IGPMessages messages);
    }

    public class GPToolCommandHelperClass : IGPToolCommandHelper2
    {
        /// <summary>Every tool dialog opened: its toolbox, its tool and the owner window.</summary>
        public static List<(string Toolbox, string Tool, int HWnd)> Opened { get; } = new List<(string, string, int)>();

        private string _toolbox;
        public IGPTool Tool { get; private set; }

        /// <summary>Fails, as ArcMap does, when the Python toolbox holds no tool class of that name.</summary>
        public void SetToolByName(string toolboxPath, string toolName)
        {
            string source = File.ReadAllText(toolboxPath);
            if (!Regex.IsMatch(source, @"^class\s+" + Regex.Escape(toolName) + @"\s*\(", RegexOptions.Multiline))
                throw new ArgumentException("Tool '" + toolName + "' not found in " + toolboxPath);
            _toolbox = toolboxPath;
            Tool = new PythonTool(toolName);
        }

        /// <summary>Records the dialog instead of showing it; nothing ran, so ok is false.</summary>
        public void InvokeModal(int hWnd, IArray parameters, out bool ok, out IGPMessages messages)
        {
            if (Tool == null) throw new InvalidOperationException("No tool set.");
            Opened.Add((_toolbox, Tool.Name, hWnd));
            ok = false;
            messages = null;
        }

        private sealed class PythonTool : IGPTool
        {
            public PythonTool(string name) { Name = name; }
            public string Name { get; }
            public IArray ParameterInfo { get; } = new ArrayClass();
        }
    }
}
