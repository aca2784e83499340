/*
 * Add-in extension that runs once at host startup. It records the application object for other
 * code and copies the Python toolbox and its folders from the add-in's own directory into the
 * shared application data folder. It then registers that toolbox so its tools are available in the
 * session. DeployAssets must run before RegisterToolbox, which looks for the copied .pyt. Failures
 * in either step are logged and swallowed so startup continues.
 */
using System;
using System.IO;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Desktop.AddIns;
using LanviNia.Core;

namespace LanviNia
{
    public class WeldeLixExtension : Extension
    {
        internal static WeldeLixExtension Instance { get; private set; }
        /// <summary>
        /// Read by GpToolHelper for the dialog owner window; null before OnStartup and after
        /// OnShutdown.
        /// </summary>
        internal static IApplication App { get; private set; }

        protected override void OnStartup()
        {
            Instance = this;
            App      = Hook as IApplication;

            Logger.Clear();
            Logger.Log("Extension.OnStartup fired");
            Logger.Log($"App is null: {App == null}");
            Logger.Log($"App.hWnd: {App?.hWnd}");

            // Called on the host's startup thread, so McpServer is given that thread's Dispatcher.
            McpServer.Initialize(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            DeployAssets();
            RegisterToolbox();
            UpdateChecker.CheckInBackground();
        }

        private static void RegisterToolbox()
        {
            try
            {
                string pyt = GpToolHelper.PytPath;
                // A missing .pyt, for example when DeployAssets found no source file, only logs
                // and skips registration.
                if (!File.Exists(pyt)) { Logger.Log("RegisterToolbox: pyt missing at " + pyt); return; }
                new ESRI.ArcGIS.Geoprocessor.Geoprocessor().AddToolbox(pyt);
                Logger.Log("RegisterToolbox: AddToolbox OK");
            }
            catch (Exception ex) { Logger.Log("RegisterToolbox FAILED", ex); }
        }

        protected override void OnShutdown()
        {
            Instance = null;
            App      = null;
        }

        // Deploy Python assets from the add-in bundle to ProgramData.
        private static void DeployAssets()
        {
            try
            {
                // Falls back to the app domain base directory if the assembly location yields no
                // directory name.
                string srcDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)
                                ?? AppDomain.CurrentDomain.BaseDirectory;

                Logger.Log($"DeployAssets: srcDir = {srcDir}");

                string destDir = GpToolHelper.ProgramDataDir;
                Directory.CreateDirectory(destDir);

                // Copy .pyt
                string pytSrc  = Path.Combine(srcDir,  "WeldeLixTools.pyt");
                string pytDest = Path.Combine(destDir, "WeldeLixTools.pyt");
                Logger.Log($"DeployAssets: pyt src exists = {File.Exists(pytSrc)}");
                // Every copy overwrites, so each startup replaces the deployed files with the
                // bundled ones; a missing source file or folder is skipped without error.
                CopyFile(pytSrc, pytDest);
                Logger.Log($"DeployAssets: pyt dest exists = {File.Exists(pytDest)}");

                // Copy data/
                CopyDirectory(Path.Combine(srcDir, "data"),       Path.Combine(destDir, "data"));

                // Copy mcp_server/
                CopyDirectory(Path.Combine(srcDir, "mcp_server"), Path.Combine(destDir, "mcp_server"));

                Logger.Log("DeployAssets: completed");
            }
            catch (Exception ex)
            {
                Logger.Log("DeployAssets: FAILED", ex);
            }
        }

        private static void CopyFile(string src, string dest)
        {
            if (File.Exists(src))
                File.Copy(src, dest, overwrite: true);
        }

        /// <summary>
        /// Copies the files at this level, then recurses into each subfolder; files in dest that
        /// are absent from src are left in place.
        /// </summary>
        private static void CopyDirectory(string src, string dest)
        {
            if (!Directory.Exists(src)) return;
            Directory.CreateDirectory(dest);
            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
            foreach (string dir in Directory.GetDirectories(src))
                CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
        }
    }
}
