/*
 * Holds the fixed settings read at startup: the task pane title, the token cache folder, the page
 * address carrying the assembly file version, and the sign-in client and tenant.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SyvaNor;

public static class Constants
{
    public const string TaskPaneTitle = "EVTARO panel";

    /// <summary>
    /// Falls back to "undefined" when the file has no version, so the page URL still carries a
    /// value.
    /// </summary>
    private static readonly string AssemblyFileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "undefined";

    public static readonly string EvtaroAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVTARO");
    public static readonly string EvtaroLocation = $"https://portal.evtaro.example/outlook-com-add-in/taskpane?version={AssemblyFileVersion}";

    public const string AzureClientId = "00000000-0000-0000-0000-000000000000";
    public const string AzureTenant = "organizations";
}
