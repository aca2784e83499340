/*
 * Opens a geoprocessing tool from a Python toolbox deployed under the machine-wide application
 * data folder, for the add-in's buttons. OpenTool checks three things in order: a forced-update
 * flag, then LicenseManager.EstaActivado, then that the toolbox file exists. It stops at the first
 * check that fails. Otherwise it registers the toolbox with a Geoprocessor and has
 * TryOpenToolDialog show the tool's modal dialog. If that fails, GetGroupName and GetCaption build
 * directions for finding the tool in the toolbox window by hand.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ESRI.ArcGIS.Desktop.AddIns;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geoprocessing;
using ESRI.ArcGIS.Geoprocessor;
using ESRI.ArcGIS.GeoprocessingUI;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using LanviNia.Core;
using LanviNia.Dialogs;

namespace LanviNia.Core
{
    internal static class GpToolHelper
    {
        internal static string ProgramDataDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "WeldeLixMTools");

        /// <summary>
        /// Must name the same file that DeployAssets copies into ProgramDataDir, or the existence
        /// check in OpenTool fails.
        /// </summary>
        internal static string PytPath => Path.Combine(ProgramDataDir, "WeldeLixTools.pyt");

        /// <summary>
        /// toolName is the tool's name inside the .pyt, not its caption; it goes unchanged to
        /// SetToolByName and to the fallback lookups.
        /// </summary>
        internal static void OpenTool(string toolName)
        {
            Logger.Log("OpenTool called: " + toolName);
            try
            {
                // A null LatestInfo or ForceUpdate counts as no forced update; only an explicit
                // true blocks the tool.
                if (UpdateChecker.LatestInfo?.ForceUpdate == true)
                {
                    MessageBox.Show(
                        "A new version of WeldeLix Tools is required. Please update to continue.",
                        "WeldeLix Tools — Update Required",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Returns after the dialog closes even if activation succeeded there, so the user
                // must click the tool button again.
                if (!LicenseManager.EstaActivado())
                {
                    new LanviNia.Dialogs.ActivationDialog().ShowDialog();
                    return;
                }

                string pyt = PytPath;
                Logger.Log("PytPath = " + pyt);
                Logger.Log($"pyt exists = {File.Exists(pyt)}");

                // Checked before any geoprocessing call so a missing deployment gives a readable
                // message.
                if (!File.Exists(pyt))
                {
                    MessageBox.Show(
                        "WeldeLixTools.pyt not found at:\n" + pyt + "\n\nPlease reinstall the add-in.",
                        "WeldeLix Tools", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Add toolbox to this session
                bool added = false;
                // A failed AddToolbox is only logged: the dialog is still tried, and added just
                // picks the wording of the fallback message.
                try
                {
                    Logger.Log("Calling gp.AddToolbox...");
                    var gp = new Geoprocessor();
                    gp.AddToolbox(pyt);
                    added = true;
                    Logger.Log("gp.AddToolbox OK");
                }
                catch (Exception ex)
                {
                    Logger.Log("gp.AddToolbox FAILED", ex);
                }

                Logger.Log("Calling TryOpenToolDialog...");
                bool opened = TryOpenToolDialog(pyt, toolName);
                Logger.Log($"TryOpenToolDialog returned: {opened}");

                // If TryOpenToolDialog threw, its warning has already been shown, so the user sees
                // two boxes. Example: "HypsometricCurve" gives group "Watershed Analysis" and
                // caption "HypsoBasin".
                if (!opened)
                {
                    string group   = GetGroupName(toolName);
                    string caption = GetCaption(toolName);
                    MessageBox.Show(
                        (added ? "The WeldeLix Tools toolbox has been added to ArcToolbox.\n\n"
                               : "The WeldeLix Tools toolbox could not be added; add it to ArcToolbox from:\n" + pyt + "\n\n") +
                        "To open the tool:\n" +
                        "  Geoprocessing → ArcToolbox Window\n" +
                        "  → WeldeLix Tools → " + group + "\n" +
                        "  → " + caption + "\n\n" +
                        "Double-click the tool name to open its dialog.",
                        "WeldeLix Tools",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Catches everything so no exception escapes the button click into the host.
                Logger.Log("OpenTool UNHANDLED EXCEPTION", ex);
                MessageBox.Show(
                    "WeldeLix Tools error:\n\n" +
                    ex.GetType().Name + ": " + ex.Message + "\n\n" + ex.StackTrace,
                    "WeldeLix Tools",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns false only when the helper lacks IGPToolCommandHelper2 or a call throws. Once
        /// InvokeModal returns, it reports true whether the user ran or cancelled the tool, since
        /// ok is only logged.
        /// </summary>
        private static bool TryOpenToolDialog(string pytPath, string toolName)
        {
            try
            {
                Logger.Log("Creating GPToolCommandHelperClass...");
                var helperClass = new GPToolCommandHelperClass();

                Logger.Log("Casting to IGPToolCommandHelper2...");
                var helper2 = helperClass as IGPToolCommandHelper2;
                Logger.Log($"helper2 is null: {helper2 == null}");

                // Using as instead of a cast turns a missing interface into the manual-directions
                // fallback rather than an exception.
                if (helper2 == null) return false;

                Logger.Log($"SetToolByName({pytPath}, {toolName})");
                helper2.SetToolByName(pytPath, toolName);

                Logger.Log("Getting Tool.ParameterInfo...");
                IArray? parameters = helper2.Tool?.ParameterInfo;
                Logger.Log($"parameters is null: {parameters == null}");
                // With no application set, 0 is passed as the owner window handle.
                int hWnd = WeldeLixExtension.App?.hWnd ?? 0;
                Logger.Log($"hWnd = {hWnd}");

                Logger.Log("Calling InvokeModal...");
                helper2.InvokeModal(hWnd, parameters, out bool ok, out IGPMessages? messages);
                Logger.Log($"InvokeModal returned ok={ok}");

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("TryOpenToolDialog FAILED", ex);
                MessageBox.Show(
                    "Could not open tool dialog for '" + toolName + "':\n\n" +
                    ex.GetType().Name + ": " + ex.Message,
                    "WeldeLix Tools — Dialog Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }


        /// <summary>
        /// Unlike OpenTool, runs no update or activation check before showing the dialog.
        /// </summary>
        internal static void ShowActivationDialog()
        {
            new LanviNia.Dialogs.ActivationDialog().ShowDialog();
        }

        /// <summary>
        /// Groups must match the toolbox layout; unknown names fall into "WeldeLix Calculator".
        /// </summary>
        private static string GetGroupName(string toolName) =>
            toolName switch
            {
                "StreamNetwork" or "WatershedDelineation" or "MorphometricAnalysis" or "HypsometricCurve" or "GlobalCNCalculator" => "Watershed Analysis",
                _ => "WeldeLix Calculator"
            };

        /// <summary>
        /// Unlisted names fall back to toolName itself, so a tool missing here is shown by its
        /// internal name.
        /// </summary>
        private static string GetCaption(string toolName) =>
            toolName switch
            {
                "StreamNetwork"        => "Stream Network",
                "WatershedDelineation" => "Watershed Delineation",
                "MorphometricAnalysis" => "Morphometric Analysis",
                "HypsometricCurve"     => "HypsoBasin",
                "GlobalCNCalculator"   => "Global CN",
                "AzimuthDistanceToLine" => "Azimuth & Distance",
                "CalculateAngles"      => "Calculate Angles",
                "TreePlantingPattern"  => "Tree Planting Pattern",
                "PolygonToOrderedPoints" => "Polygon to Ordered Points",
                "LinesToOrderedPoints" => "Lines to Ordered Points",
                "LandUseChangeDetection" => "Land Use Change",
                _                      => toolName
            };
    }
}
