// Stand-in for the AddInDesignerObjects interop assembly: the interface through which Office starts
// and stops a COM add-in, so that a host here can load the add-in as Outlook does.
using System;

namespace AddInDesignerObjects;

public enum ext_ConnectMode
{
    ext_cm_Startup = 1
}

public enum ext_DisconnectMode
{
    ext_dm_HostShutdown = 0
}

public interface _IDTExtensibility2
{
    void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
    void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
    void OnAddInsUpdate(ref Array custom);
    void OnStartupComplete(ref Array custom);
    void OnBeginShutdown(ref Array custom);
}
