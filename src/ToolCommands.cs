/*
 * Toolbar buttons for the add-in. Each tool button only logs and hands a fixed tool name to
 * GpToolHelper.OpenTool, which runs the update, activation and file checks. Every button reports
 * itself enabled from OnUpdate, so gating happens at click time rather than by greying out. The
 * license button opens the activation dialog directly. The server button toggles McpServer,
 * starting it only after the same forced-update and activation checks OpenTool uses, on a port the
 * user types into a small dialog.
 */
using System.Windows;
using ESRI.ArcGIS.Desktop.AddIns;
using LanviNia.Core;
using LanviNia.Dialogs;

namespace LanviNia
{
    /// <summary>
    /// The string given to OpenTool is the tool's name inside the .pyt. It must match a key in
    /// GpToolHelper.GetCaption for the fallback directions to show a friendly caption.
    /// </summary>
    public class StreamNetworkCmd : Button
    {
        public StreamNetworkCmd() { Logger.Log("CTOR: StreamNetworkCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: StreamNetworkCmd");
            GpToolHelper.OpenTool("StreamNetwork");
        }
    }

    public class WatershedDelineationCmd : Button
    {
        public WatershedDelineationCmd() { Logger.Log("CTOR: WatershedDelineationCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: WatershedDelineationCmd");
            GpToolHelper.OpenTool("WatershedDelineation");
        }
    }

    public class MorphometricAnalysisCmd : Button
    {
        public MorphometricAnalysisCmd() { Logger.Log("CTOR: MorphometricAnalysisCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: MorphometricAnalysisCmd");
            GpToolHelper.OpenTool("MorphometricAnalysis");
        }
    }

    /// <summary>
    /// Button and caption say HypsoBasin, but the tool name passed on is HypsometricCurve;
    /// GetCaption maps it back to "HypsoBasin".
    /// </summary>
    public class HypsoBasinCmd : Button
    {
        public HypsoBasinCmd() { Logger.Log("CTOR: HypsoBasinCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: HypsoBasinCmd");
            GpToolHelper.OpenTool("HypsometricCurve");
        }
    }

    /// <summary>
    /// Here the tool name is AzimuthDistanceToLine, which the fallback directions show as "Azimuth
    /// &amp; Distance".
    /// </summary>
    public class AzimuthDistanceCmd : Button
    {
        public AzimuthDistanceCmd() { Logger.Log("CTOR: AzimuthDistanceCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: AzimuthDistanceCmd");
            GpToolHelper.OpenTool("AzimuthDistanceToLine");
        }
    }

    public class CalculateAnglesCmd : Button
    {
        public CalculateAnglesCmd() { Logger.Log("CTOR: CalculateAnglesCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: CalculateAnglesCmd");
            GpToolHelper.OpenTool("CalculateAngles");
        }
    }

    public class TreePlantingCmd : Button
    {
        public TreePlantingCmd() { Logger.Log("CTOR: TreePlantingCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: TreePlantingCmd");
            GpToolHelper.OpenTool("TreePlantingPattern");
        }
    }

    public class PolygonToPointsCmd : Button
    {
        public PolygonToPointsCmd() { Logger.Log("CTOR: PolygonToPointsCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: PolygonToPointsCmd");
            GpToolHelper.OpenTool("PolygonToOrderedPoints");
        }
    }

    public class LinesToPointsCmd : Button
    {
        public LinesToPointsCmd() { Logger.Log("CTOR: LinesToPointsCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: LinesToPointsCmd");
            GpToolHelper.OpenTool("LinesToOrderedPoints");
        }
    }

    public class LandUseChangeCmd : Button
    {
        public LandUseChangeCmd() { Logger.Log("CTOR: LandUseChangeCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: LandUseChangeCmd");
            GpToolHelper.OpenTool("LandUseChangeDetection");
        }
    }

    /// <summary>
    /// Opens the dialog without any update check, so license status can be viewed or changed even
    /// when an update is forced.
    /// </summary>
    public class LicenseInfoCmd : Button
    {
        public LicenseInfoCmd() { Logger.Log("CTOR: LicenseInfoCmd"); }
        protected override void OnUpdate() { Enabled = true; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: LicenseInfoCmd");
            GpToolHelper.ShowActivationDialog();
        }
    }

    public class McpServerCmd : Button
    {
        public McpServerCmd() { Logger.Log("CTOR: McpServerCmd"); }
        /// <summary>
        /// OnUpdate also refreshes the caption. The label follows McpServer.IsRunning, so it flips
        /// after Start or Stop the next time the host calls OnUpdate.
        /// </summary>
        protected override void OnUpdate() { Enabled = true;
            Caption = McpServer.IsRunning ? "Stop MCP Server" : "Start MCP Server"; }
        protected override void OnClick()
        {
            Logger.Log("OnClick: McpServerCmd");
            // Stopping is always allowed; the update and activation checks below apply only to
            // starting.
            if (McpServer.IsRunning) {
                McpServer.Stop();
                System.Windows.Forms.MessageBox.Show("MCP Server stopped.",
                    "WeldeLix MCP",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // These are the same checks, in the same order, as GpToolHelper.OpenTool; keep them in
            // step if either changes.
            if (UpdateChecker.LatestInfo?.ForceUpdate == true) {
                System.Windows.Forms.MessageBox.Show(
                    "A new version of WeldeLix Tools is required. Please update to continue.",
                    "WeldeLix Tools — Update Required",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (!LicenseManager.EstaActivado()) {
                new ActivationDialog().ShowDialog();
                return;
            }

            // Ask for optional custom port
            var win = new System.Windows.Window {
                Title = "Start MCP Server",
                Width = 300, Height = 145,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Topmost = true
            };
            var panel = new System.Windows.Controls.StackPanel {
                Margin = new System.Windows.Thickness(15) };
            panel.Children.Add(new System.Windows.Controls.TextBlock {
                Text = "Port (default 27173):",
                Margin = new System.Windows.Thickness(0,0,0,6) });
            // Prefilled with McpServer.DefaultPort, so clicking Start without editing uses the
            // default.
            var txtPort = new System.Windows.Controls.TextBox {
                Text = McpServer.DefaultPort.ToString(), Padding = new System.Windows.Thickness(3) };
            panel.Children.Add(txtPort);
            var btnStart = new System.Windows.Controls.Button {
                Content = "Start Server", Width = 110, Height = 26,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0,10,0,0) };
            // DialogResult true is set only here; closing the window by its title bar leaves
            // ShowDialog returning false, and nothing starts.
            btnStart.Click += (_, _) => { win.DialogResult = true; win.Close(); };
            panel.Children.Add(btnStart);
            win.Content = panel;

            // Both must hold: Start was clicked and the text parses as an int. For example, "abc"
            // or an empty box skips starting without any message.
            if (win.ShowDialog() == true && int.TryParse(txtPort.Text, out int port)) {
                McpServer.Start(port);
                System.Windows.Forms.MessageBox.Show(
                    $"MCP Server listening on port {port}.\n\n" +
                    "Configure your MCP client to run:\n" +
                    "  uv run arcgis_mcp_server.py\n" +
                    "from C:\\ProgramData\\WeldeLixMTools\\mcp_server\\",
                    "WeldeLix MCP",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
    }
}
