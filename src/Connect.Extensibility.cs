using System;
using AddInDesignerObjects;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace SyvaNor;

/// <summary>
/// The COM add-in entry points through which Outlook starts and stops the add-in.
/// </summary>
public partial class Connect
{
    public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
    {
        _application = (Application)application;
        ThisAddIn_Startup();
    }

    public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
    {
    }

    public void OnAddInsUpdate(ref Array custom)
    {
    }

    public void OnStartupComplete(ref Array custom)
    {
    }

    public void OnBeginShutdown(ref Array custom)
    {
    }
}
