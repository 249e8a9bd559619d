using DaltaNia.Models;
using DaltaNia.Services;
using DaltaNia.ViewModels;

namespace DaltaNia.Tests;

/// <summary>
/// One test a job, each from the screen as the user goes, against the alerts stand-in.
/// </summary>
[Collection("App")]
public class JobTests(AppFixture app)
{
    [Fact]
    public void Start_ShowsLoginAndStartsTheWatcher()
    {
        Assert.StartsWith("=== Login ===", app.StartScreen);
        Assert.Contains(AppFixture.NotifierField, app.StartScreen);
        // StartOutput holds only what was printed while the phone started, so this shows that the
        // watcher came up with the app before anyone logged in.
        Assert.Contains("[Android] servizio in primo piano", app.StartOutput);
    }

    [Fact]
    public async Task Login_SavesTheUserAndOpensNotifications()
    {
        app.ResetData();
        var output = app.LogIn("MARIO2025");

        Assert.Contains("=== Notifications ===", output);
        // The stored user id differs from the Notifier ID that was typed, and it must not appear
        // on the notifications page.
        Assert.DoesNotContain("PH-7F3A91C2", output);
        var userData = app.Service<IUserDataService>();
        Assert.Equal("PH-7F3A91C2", userData.GetUserId());
        Assert.Equal("Mario Rossi", userData.GetDisplayName());
        Assert.Equal("101", (await userData.GetUserDataAsync())!.id);
    }

    [Fact]
    public void Login_FormRules()
    {
        app.LogOut();
        var login = app.Service<LoginViewModel>();

        // Typing checks the field's rules. From mario-2025! the view model keeps MARIO2025, and 25
        // lowercase letters end up as 20 capitals.
        app.Type(AppFixture.NotifierField, "mario-2025!");
        Assert.Equal("MARIO2025", login.NotifierId);
        app.Type(AppFixture.NotifierField, new string('a', 25));
        Assert.Equal(new string('A', 20), login.NotifierId);

        // The id is emptied on the view model rather than typed, so Login sees an empty id. The
        // absence of API Request output shows that no call reached the service.
        login.NotifierId = "";
        var output = app.Tap("(Login)");
        Assert.Contains("Inserisci il tuo Notifier ID", output);
        Assert.DoesNotContain("API Request", output);

        // An id the service rejects keeps the user on Login and not logged in.
        app.Type(AppFixture.NotifierField, "NESSUNO1");
        output = app.Tap("(Login)");
        Assert.Contains("Notifier ID non valido", output);
        Assert.Contains("=== Login ===", output);
        Assert.False(app.Service<IUserDataService>().IsUserLoggedIn());
    }

    [Fact]
    public void NotificationsPage_ShowsHeaderCardsAndEmptyText()
    {
        app.ResetData();
        app.LogIn("MARIO2025");
        var screen = app.Phone.Look();

        // Every text here comes from the original data file restored by ResetData.
        foreach (var text in new[] { "Comune di Valdora", "Mario Rossi", "<immagine https://www.valdora.example/favicon.png>",
                     "Ultimo controllo: ", "Assemblea pubblica", "Parteciperai all'assemblea",
                     "<immagine https://www.valdora.example/img/assemblea.jpg>", "05/12/2026 17:00", "Raccolta rifiuti" })
            Assert.Contains(text, screen);
        // Among the shown cards, exactly one allows a reply and two can be archived.
        Assert.Single(screen.Split('\n'), line => line.Contains("(Rispondi)"));
        Assert.Equal(2, screen.Split('\n').Count(line => line.Contains("(Archivia)")));

        // After this edit and a login as LUCIA77, the page must fall back to its empty text.
        app.EditData(data => data["notifications"]![2]!["archived"] = true);
        app.LogIn("LUCIA77");
        Assert.Contains("No notifications available.", app.Phone.Look());
    }

    [Fact]
    public void Refresh_ReloadsWithoutDeviceNotifications()
    {
        app.ResetData();
        app.LogIn();
        app.AddMessages("Avviso aggiornato");

        // The refresh button reloads the list but posts nothing to the device's shade.
        app.Tap("(refresh.png)");

        Assert.Contains("Avviso aggiornato", app.Phone.Look());
        Assert.DoesNotContain(app.Shade, n => n.Title == "Avviso aggiornato");

        var mark = app.Mark();
        // The command runs on the phone's thread through Run, and WaitIdle lets the check finish
        // before the output after the mark is read.
        app.Phone.Run(() => app.Notifications.ManualCheckCommand.Execute(null));
        app.Phone.WaitIdle();
        Assert.Contains("[Toast] Controllo notifiche completato", app.Output(mark));
    }

    [Fact]
    public void Polling_ReloadsEveryMinuteAndNotifiesNewMessagesOnce()
    {
        app.ResetData();
        app.LogIn();
        app.Tap("(settings.png)");
        // With a one-minute interval, the 65-second pause below covers at least one check by each
        // timer.
        app.Tap("(1 min)");
        app.Tap("(tocca fuori)");
        // Logoff stopped the watcher; going to sleep starts it again beside the list's timer
        app.Send("sleep");
        app.Send("resume");
        app.AddMessages("Avviso del timer", "Secondo avviso");

        // By then the list's timer and the watcher have each checked at least once
        Thread.Sleep(TimeSpan.FromSeconds(65));
        // Assert.Single shows that each new message reached the shade exactly once, even though
        // two checkers saw it.
        Assert.Single(app.Shade, n => n.Title == "Avviso del timer");
        Assert.Single(app.Shade, n => n.Title == "Secondo avviso");
        Assert.Contains(app.Notifications.Notifications, n => n.title == "Avviso del timer");
    }

    [Fact]
    public async Task Settings_IntervalSilenceAndLogoff()
    {
        app.ResetData();
        app.LogIn();
        // The watcher is started by hand so that the logoff below can be seen to stop it.
        await app.Service<IBackgroundService>().StartBackgroundService();

        Assert.Contains("Impostazioni", app.Tap("(settings.png)"));
        var output = app.Tap("(5 min)");
        Assert.Contains("[Toast] Intervallo impostato: 5 minuti", output);
        Assert.Contains("Attuale: 5 min", output);
        // The sound button's text flips on each tap and names what the next tap will do.
        Assert.Contains("(Attiva suono notifiche)", app.Tap("(Disattiva suono notifiche)"));
        Assert.Contains("(Disattiva suono notifiche)", app.Tap("(Attiva suono notifiche)"));
        Assert.DoesNotContain("Impostazioni", app.Tap("(tocca fuori)"));

        app.Tap("(settings.png)");
        output = app.Tap("(Disconnetti)");

        Assert.Contains("=== Login ===", output);
        Assert.Contains("[Toast] Logout effettuato con successo", output);
        Assert.False(app.Service<IUserDataService>().IsUserLoggedIn());
        // Logoff also clears the display name, stops the watcher and empties both the list and the
        // shade.
        Assert.Equal("", app.Service<IUserDataService>().GetDisplayName());
        Assert.False(app.Service<IBackgroundService>().IsBackgroundServiceRunning());
        Assert.Empty(app.Notifications.Notifications);
        Assert.Empty(app.Shade);

        // A toast that ends under a later one leaves that one in front; then both close
        var toasts = app.Service<IToastService>();
        // After 1.5 s the first toast (0.5 s) has ended while the second (3 s) is still open, so
        // the top of the modal stack must hold Secondo.
        _ = toasts.ShowToastAsync("Primo", TimeSpan.FromSeconds(0.5));
        _ = toasts.ShowToastAsync("Secondo", TimeSpan.FromSeconds(3));
        await Task.Delay(1500);
        Assert.Equal("Secondo", await app.Phone.Run(() => app.Phone.Shell.Navigation.ModalStack[^1].GetVisualTreeDescendants().OfType<Label>().Single().Text));
        app.WaitForToasts();
    }

    [Fact]
    public void OpenLink_OpensTheBrowserAndMarksReadOnce()
    {
        app.ResetData();
        app.LogIn();

        Assert.Contains("[Browser] apre https://www.valdora.example/avvisi/raccolta", app.Tap("Raccolta rifiuti"));
        // The first open marks message 1 read, which gives it a retrieve_date in the data file.
        Assert.NotNull((string)app.Message("1")["retrieve_date"]);

        // A second open of the same card still reaches the browser but must not call markread
        // again.
        var again = app.Tap("Raccolta rifiuti");
        Assert.Contains("[Browser] apre", again);
        Assert.DoesNotContain("markread", again);
    }

    [Fact]
    public void Archive_RemovesTheCardOrShowsTheFailure()
    {
        app.ResetData();
        app.LogIn();

        // The first Archivia on the page belongs to message 2, Assemblea pubblica, as the two
        // asserts below confirm.
        var output = app.Tap("(Archivia)");

        Assert.Contains("[Toast] Notifica archiviata con successo", output);
        Assert.True((bool)app.Message("2")["archived"]);
        Assert.DoesNotContain("Assemblea pubblica", app.Phone.Look());

        // Waiting for toasts lets the list reload first. Message 1 is then archived only in the
        // file, so the next Archivia targets a message the service no longer finds, and its card
        // stays.
        app.WaitForToasts();
        app.EditData(data => data["notifications"]![0]!["archived"] = true);
        output = app.Tap("(Archivia)");
        Assert.Contains("[Avviso] Errore: Notifica non trovata", output);
        Assert.Contains("Raccolta rifiuti", app.Phone.Look());
    }

    [Fact]
    public void Reply_SendsTheAnswerOrShowsTheFailure()
    {
        app.ResetData();
        app.LogIn();

        // Answering the reply question with an empty line sends nothing, so no userreply request
        // appears.
        Assert.Contains("[Domanda]", app.Tap("(Rispondi)"));
        Assert.DoesNotContain("userreply", app.Send(""));

        app.Tap("(Rispondi)");
        var output = app.Send("Ci sarò");
        Assert.Contains("[Toast] Risposta inviata con successo", output);
        Assert.Contains("Risposto", app.Phone.Look());
        Assert.Contains("(Rispondi) disattivato", app.Phone.Look());
        Assert.Equal("Ci sarò", (string)app.Message("2")["reply"]);

        // ResetData plus refresh makes the card answerable again. Marking hasreplied only in the
        // file then makes the service refuse the reply with ALREADY_REPLIED.
        app.ResetData();
        app.Tap("(refresh.png)");
        app.EditData(data => data["notifications"]![1]!["hasreplied"] = true);
        app.Tap("(Rispondi)");
        output = app.Send("Sì");
        Assert.Contains("Dettagli errore API: Hai già risposto a questa notifica", output);
        Assert.Contains("Codice errore: ALREADY_REPLIED", output);
    }

    [Fact]
    public async Task NotificationTap_MarksSeenAndOpensTheListOrLogin()
    {
        app.ResetData();
        app.LogIn();
        app.Phone.WaitIdle();
        // The shade lists oldest first and open counts from 1, hence the shift by one.
        var shown = app.Shade.ToList().FindIndex(n => n.Title == "Assemblea pubblica");

        var output = app.Send($"open {shown + 1}");

        Assert.Contains("=== Notifications ===", output);
        // Opening the notification marks message 2 seen, and the service records that as archived.
        Assert.True((bool)app.Message("2")["archived"]);

        app.LogOut();
        var local = app.Service<ILocalNotificationService>();
        // The notification must be shown on the phone's thread; the outer await waits for Run and
        // the inner one for the notification task.
        await await app.Phone.Run(() => local.ShowNotification(new Notification { id = "1", title = "Vecchio avviso" }));
        // The notification just shown is the newest, so it is last in the shade and its number
        // equals the count.
        output = app.Send($"open {app.Shade.Count}");
        Assert.Contains("=== Login ===", output);
        // When logged out, the tap opens Login and leaves message 1 untouched.
        Assert.False((bool)app.Message("1")["archived"]);
    }

    [Fact]
    public async Task Watcher_RestartsOnSleepSummarizesNewMessagesAndStopsOnLogoff()
    {
        app.ResetData();
        app.LogIn();
        app.Tap("(settings.png)");
        app.Tap("(15 min)");
        app.Tap("(tocca fuori)");
        // The list reloads when the toast closes; after that only the watcher checks
        app.WaitForToasts();
        var background = app.Service<IBackgroundService>();
        // The watcher is stopped here so that the sleep below has to start it again.
        background.StopBackgroundService();
        // As after a start with a saved login, where the page has not appeared yet
        await app.Phone.Run(() => app.Notifications.WebsiteTitle = string.Empty);

        app.Send("sleep");
        Assert.True(background.IsBackgroundServiceRunning());
        var titles = new[] { "Primo", "Secondo", "Terzo", "Quarto" };
        app.AddMessages(titles);

        // The watcher posts one summary for the four messages, named after the site, instead of
        // one notification per message; 75 seconds bounds the wait.
        Assert.True(AppFixture.WaitFor(() => app.Shade.Any(n => n.Title == "Hai 4 nuove notifiche" && n.Description == "Da Comune di Valdora"), 75));
        Assert.DoesNotContain(app.Shade, n => titles.Contains(n.Title));
        // The list also holds the new messages the watcher found.
        Assert.Contains(app.Notifications.Notifications, n => n.title == "Quarto");
        app.Send("resume");
        // Logoff stops the watcher again.
        app.LogOut();
        Assert.False(background.IsBackgroundServiceRunning());
    }

    [Fact]
    public async Task PermissionCheck_AnswersTrueOffAndroid()
    {
        // Off Android, the permission check must answer true.
        Assert.True(await NotificationPermissionService.CheckAndRequestNotificationPermission());
    }
}
