using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using DaltaNia.DeviceHost;
using DaltaNia.Services;
using DaltaNia.ViewModels;
using Plugin.LocalNotification;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaltaNia.Tests;

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<AppFixture>
{
}

/// <summary>
/// The app started as DeviceHost starts it, against the alerts stand-in on a free port with a
/// temporary copy of its data file; everything the phone prints is kept.
/// </summary>
public sealed class AppFixture
{
    public const string NotifierField = "Enter your Notifier ID";
    private readonly StringWriter _output = new();
    private readonly TextWriter _writer;
    private readonly string _originalData;

    public AppFixture()
    {
        _writer = TextWriter.Synchronized(_output);
        Console.SetOut(_writer);
        var folder = Directory.CreateTempSubdirectory("daltania-tests").FullName;
        DataPath = Path.Combine(folder, "data.json");
        _originalData = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"));
        File.WriteAllText(DataPath, _originalData);

        var port = FreePort();
        var server = Assembly.Load("AlertsServer").EntryPoint!;
        var args = new[] { "--urls", $"http://127.0.0.1:{port}", "--data", DataPath };
        new Thread(() => server.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
        WaitFor(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } }, 20);

        Environment.SetEnvironmentVariable("DALTANIA_API_URL", $"http://127.0.0.1:{port}/api/1.1");
        Phone = Phone.Start(Path.Combine(folder, "preferences.json"));
        StartOutput = Output(0);
        StartScreen = Phone.Look();
    }

    public Phone Phone { get; }
    public string DataPath { get; }
    public string StartOutput { get; }
    public string StartScreen { get; }
    public NotificationsViewModel Notifications => Service<NotificationsViewModel>();
    public IReadOnlyList<NotificationRequest> Shade => LocalNotificationCenter.Current.Shown;

    public T Service<T>() => Phone.Services.GetRequiredService<T>();

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public int Mark() => Output(0).Length;

    public string Output(int mark)
    {
        lock (_writer)
            return _output.ToString()[mark..];
    }

    /// <summary>
    /// Sends one line as the user does and hands back what the phone printed meanwhile.
    /// </summary>
    public string Send(string line)
    {
        var mark = Mark();
        Phone.Send(line);
        return Output(mark);
    }

    public string Tap(string text) => Send($"tap {Phone.NumberOf(text)}");

    public string Type(string field, string text) => Send($"type {Phone.NumberOf(field)} {text}");

    public void LogOut()
    {
        if (Service<IUserDataService>().IsUserLoggedIn())
        {
            Tap("(settings.png)");
            Tap("(Disconnetti)");
        }
    }

    public string LogIn(string notifierId = "MARIO2025")
    {
        LogOut();
        Type(NotifierField, notifierId);
        return Tap("(Login)");
    }

    public void ResetData() => WriteData(_originalData);

    public JsonObject Data() => JsonNode.Parse(File.ReadAllText(DataPath))!.AsObject();

    public JsonObject Message(string id) =>
        Data()["notifications"]!.AsArray().Single(m => (string)m!["id"] == id)!.AsObject();

    /// <summary>
    /// Changes the service's data file as the website would.
    /// </summary>
    public void EditData(Action<JsonObject> edit)
    {
        var data = Data();
        edit(data);
        WriteData(data.ToJsonString());
    }

    // Written again if a request of the service wrote over it meanwhile
    private void WriteData(string text)
    {
        var wanted = JsonNode.Parse(text)!.ToJsonString();
        do
        {
            File.WriteAllText(DataPath + ".tmp", text);
            File.Move(DataPath + ".tmp", DataPath, true);
            Thread.Sleep(100);
        } while (Data().ToJsonString() != wanted);
    }

    /// <summary>
    /// Adds the messages in one write, so that one load of the app sees them all.
    /// </summary>
    public void AddMessages(params string[] titles) => EditData(data =>
    {
        foreach (var title in titles)
            data["notifications"]!.AsArray().Add(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["userid"] = "101", ["title"] = title, ["text"] = $"Testo di {title}",
                ["allowreply"] = false, ["hasreplied"] = false, ["archived"] = false
            });
    });

    /// <summary>
    /// Waits until every toast has closed and the page shown again under them has reloaded.
    /// </summary>
    public void WaitForToasts()
    {
        Assert.True(WaitFor(() => Phone.Shell.Navigation.ModalStack.Count == 0, 10));
        Phone.WaitIdle();
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        var limit = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > limit)
                return false;
            Thread.Sleep(200);
        }
        return true;
    }
}
