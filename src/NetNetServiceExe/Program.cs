using System;
using System.Windows.Forms;

namespace NetNetServiceExe
{
    /// <summary>
    /// The start: runs the window named by the first argument (NetNetService when none is given).
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Creates the window named by args[0] (NetNetService, AXISTCPService, BOBTCPService,
        /// BulkUploadPGLimits, UserListExport or AutoFundnStockHoldForGTD) and runs it. The process
        /// ends when the window closes, as several windows leave foreground threads running.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string strFormName = args.Length > 0 ? args[0] : "NetNetService";
            Type typForm = Type.GetType("NetNetServiceExe." + strFormName);
            if (typForm == null || !typeof(Form).IsAssignableFrom(typForm))
            {
                Console.Error.WriteLine("Unknown window: " + strFormName + ". Use NetNetService, AXISTCPService, BOBTCPService, BulkUploadPGLimits, UserListExport or AutoFundnStockHoldForGTD.");
                Environment.Exit(2);
            }
            Application.Run((Form)Activator.CreateInstance(typForm));
            Environment.Exit(0);
        }
    }
}
