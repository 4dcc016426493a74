/*
 * Event data pairing a manager's IP with a status Color; both are set in the constructor, and only
 * this assembly can change them afterwards.
 */
using System;
using System.Drawing;

namespace NetNetServiceExe
{
    /// <summary>
    /// Define this class and publish the event
    /// </summary>
    public class ManagerStatusEventArgs : EventArgs
    {
        public string ManagerIP { get; internal set; }
        public Color StatusColor { get; internal set; }

        public ManagerStatusEventArgs(string strManagerIP, Color objStatusColor)
        {
            ManagerIP = strManagerIP;
            StatusColor = objStatusColor;
        }
    }
}
