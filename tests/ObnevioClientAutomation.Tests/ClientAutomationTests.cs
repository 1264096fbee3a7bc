using System;
using System.Collections.Generic;
using System.Reflection;
using Obnevio.ClientAutomation;
using Obnevio.Stubs.DesktopClient;
using Xunit;

/// <summary>
/// Runs 006's jobs against the stand-in desktop client (stubs/DesktopClient). The client stays
/// locked without a valid activation key and none is available here, so every job is refused with
/// the client's licence error. The Running Object Table that hands the client's automation object
/// to ClientManager is Windows only, so the tests reach 006's internal constructors by reflection.
/// </summary>
public class ClientAutomationTests
{
    private static T Create<T>(params object[] args)
    {
        return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);
    }

    private static void SetField(object target, string name, object value)
    {
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }

    private static void AssertRefused(Exception error)
    {
        var refusal = Assert.IsType<ClientAutomationException>(error);
        Assert.Equal(DesktopClient.LicenseLacksActivation, refusal.ErrorCode);
        Assert.Equal(DesktopClient.LicenseLacksActivationMessage, refusal.Message);
    }

    [Fact]
    public void EveryJobIsRefusedWithoutAnActivationKey()
    {
        object automation = new DesktopClient().AutomationObject;
        // The constructor asks the client for its instance info.
        AssertRefused(Assert.Throws<TargetInvocationException>(() => Create<ClientInstance>(automation, 4242)).InnerException);

        // The same instance with its constructor left out, so that each later job reaches the client.
        var client = (ClientInstance)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ClientInstance));
        SetField(client, "m_client", automation);
        var main = Create<MainWindow>(client);
        var viewer = Create<DocumentViewer>(client);
        var connection = Create<RepositoryConnection>(client, new Dictionary<string, string>
        {
            { "ConnectionGUID", Guid.NewGuid().ToString() }, { "ServerName", "localhost" }, { "DatabaseName", "Repository" },
            { "DatabaseGUID", Guid.NewGuid().ToString() }, { "UserName", "alice" }, { "SID", "S-1-5-21-1000-1000" },
        });
        var manager = new ClientManager();
        SetField(manager, "m_clients", new List<ClientInstance> { client });
        ToolbarManager toolbars = manager.GetToolbarManager(ClientWindowType.Main);
        // The hidden client ToolbarManager launches itself is the stand-in here.
        SetField(toolbars, "m_hiddenclient", client);
        var columns = new SetColumnsOptions { SortFieldName = "Due" };
        columns.Columns.Add(new ClientColumn(3, 120));

        Assert.All(new Action[]
        {
            () => client.IsVisible(),
            () => client.GetAllClientWindows(),
            () => client.IsLoggedIn(),
            () => client.Close(false),
            () => main.GetSelectedEntries(),
            () => main.SetSelectedEntries(new[] { 5 }),
            () => main.GetSelectedContextHits(),
            () => main.SetCurrentFolder(2),
            () => main.GetCurrentFolderId(),
            () => main.SetColumns(columns),
            () => main.OpenDocumentById(5, new OpenOptions()),
            () => main.PrintById(5, new PrintOptions()),
            () => main.ExportById(5, new ExportOptions { DocumentPart = ExportType.Text }),
            () => main.LaunchSearch(new SearchOptions { Query = "budget" }),
            () => main.GeneratePages(new[] { 5 }, new GeneratePagesOptions()),
            () => main.StartBusinessProcess(new[] { 5 }, new StartBusinessProcessOptions { BusinessProcessName = "Approval" }),
            () => main.ShowBusinessProcessHistory(5, 1, null),
            () => main.Refresh(),
            () => main.SetFocus(),
            () => main.LaunchScanningFromClient(new ScanOptions()),
            () => main.CloseScanning(),
            () => main.Close(),
            () => viewer.GoToPage(2),
            () => viewer.GetPageCount(),
            () => connection.GetConnectionString(),
            () => connection.LogOut(),
            () => toolbars.AddToolbar("Tools", ToolbarPosition.Left),
            () => toolbars.GetToolbarCount(),
            () => toolbars.GetButtonCount("Tools"),
            () => toolbars.AddButton("Tools", new ToolbarButtonInfo { Id = 32900 }, -1),
            () => toolbars.RemoveButton("Tools", 32900),
            () => toolbars.DeleteToolbar("Tools"),
            () => manager.IsClientOpen(),
            () => manager.GetAllSelectedEntries(),
            () => manager.GetAllOpenDocuments(),
            () => manager.GetAllRepositoryConnections(),
            () => { MainWindow window; manager.LogIn(new LaunchOptions { RepositoryName = "Repository" }, out window); },
        }, job => AssertRefused(Record.Exception(job)));
    }
}
