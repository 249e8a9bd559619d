/*
 * These tests check the rules the app's jobs depend on: notification polling throttles automatic
 * loads, Microsoft-style JSON dates round-trip, and Italian local time follows the summer-time
 * switch. They also cover how the REST service answers each HTTP verb and each kind of failure.
 * Every test works through the shared AppFixture, reading resolved services and captured output
 * from it.
 */
using System.Net;
using DaltaNia.Converters;
using DaltaNia.Models;
using DaltaNia.Services;
using Newtonsoft.Json;

namespace DaltaNia.Tests;

/// <summary>
/// The rules and error paths that the jobs rest on.
/// </summary>
[Collection("App")]
public class RuleTests(AppFixture app)
{
    [Fact]
    public async Task Polling_ThrottlesAutomaticLoadsButNotManualOnes()
    {
        app.ResetData();
        app.LogIn();
        Thread.Sleep(3100);
        var viewModel = app.Notifications;

        // The first automatic load sets the point that the next automatic load, made right after
        // adding a message, is measured against.
        await viewModel.LoadNotificationsAsync(false);
        app.AddMessages("Troppo presto");
        // This load comes too soon after the previous one, so the new message must still be
        // missing.
        await viewModel.LoadNotificationsAsync(false);
        Assert.DoesNotContain(viewModel.Notifications, n => n.title == "Troppo presto");

        // A manual load skips the throttle and picks up the message at once.
        await viewModel.LoadNotificationsAsync(true);
        Assert.Contains(viewModel.Notifications, n => n.title == "Troppo presto");

        // A load started while another runs asks the service nothing
        var mark = app.Mark();
        await Task.WhenAll(viewModel.LoadNotificationsAsync(true), viewModel.LoadNotificationsAsync(true));
        // Only one checkmessages call may appear in the output captured after the mark, which
        // shows the second concurrent load went back without asking the service.
        Assert.Equal(1, System.Text.RegularExpressions.Regex.Count(app.Output(mark), "checkmessages"));
    }

    [Fact]
    public void DateConverter_ReadsAndWritesMicrosoftDates()
    {
        // DateParseHandling.None keeps Newtonsoft from parsing the string as a date itself, so the
        // custom converter is the one that reads it.
        var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        settings.Converters.Add(new NewtonsoftMicrosoftDateTimeConverter());
        var instant = new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc);

        // 1700000000000 ms after the Unix epoch is 2023-11-14 22:13:20 UTC, which is the instant
        // built above, and a null reply_date stays null.
        var plain = JsonConvert.DeserializeObject<Notification>("{\"creationdate\":\"/Date(1700000000000)/\",\"reply_date\":null}", settings)!;
        Assert.Equal(instant, plain.creationdate);
        Assert.Equal(DateTimeKind.Utc, plain.creationdate!.Value.Kind);
        Assert.Null(plain.reply_date);

        // With an offset suffix the converter gives back a Local-kind value that still converts to
        // the same UTC instant.
        var withOffset = JsonConvert.DeserializeObject<Notification>("{\"creationdate\":\"/Date(1700000000000+0100)/\"}", settings)!;
        Assert.Equal(instant, withOffset.creationdate!.Value.ToUniversalTime());
        Assert.Equal(DateTimeKind.Local, withOffset.creationdate.Value.Kind);

        Assert.Contains("\"/Date(1700000000000)/\"", JsonConvert.SerializeObject(new Notification { creationdate = instant }, settings));
        Assert.Contains("\"creationdate\":null", JsonConvert.SerializeObject(new Notification(), settings));
    }

    [Fact]
    public void ItalianTime_FollowsTheSummerTimeSwitch()
    {
        var userData = app.Service<IUserDataService>();
        string Format(int month, int day, int hour, int minute = 0) =>
            userData.FormatDateTimeWithItalianTimeZone(new DateTime(2025, month, day, hour, minute, 0, DateTimeKind.Utc));

        // January is UTC+1 and July is UTC+2, so 10:00 UTC shows as 11:00 and 12:00.
        Assert.Equal("15/01/2025 11:00:00", Format(1, 15, 10));
        Assert.Equal("01/07/2025 12:00:00", Format(7, 1, 10));
        // At 01:00 UTC on 30 March clocks jump from 02:00 to 03:00, so 00:59 UTC shows 01:59 and
        // 01:00 UTC shows 03:00.
        Assert.Equal("30/03/2025 01:59:00", Format(3, 30, 0, 59));
        Assert.Equal("30/03/2025 03:00:00", Format(3, 30, 1));
        // At 01:00 UTC on 26 October clocks fall back, so 00:59 UTC shows 02:59 and 01:00 UTC
        // shows 02:00 again.
        Assert.Equal("26/10/2025 02:59:00", Format(10, 26, 0, 59));
        Assert.Equal("26/10/2025 02:00:00", Format(10, 26, 1));
    }

    [Fact]
    public async Task RestService_PostAnswersFailures()
    {
        var rest = app.Service<IRestService>();
        var mark = app.Mark();

        // Nothing listens on a fresh free port, so the post fails at the network level and reports
        // it through the message instead of throwing.
        var unreachable = await rest.PostAsync<LoginRequest, LoginResponse>(
            $"http://127.0.0.1:{AppFixture.FreePort()}/api/1.1/notifications/login", new LoginRequest { notifierid = "X" });
        Assert.False(unreachable.success);
        Assert.StartsWith("Network Error: ", unreachable.message);
        app.Phone.WaitIdle();
        Assert.Contains("[Avviso] Errore: Si è verificato un errore durante la comunicazione con il server.", app.Output(mark));

        var missing = await rest.PostAsync<LoginRequest, BaseResponse>(
            Environment.GetEnvironmentVariable("DALTANIA_API_URL") + "/missing", new LoginRequest());
        Assert.False(missing.success);
        Assert.StartsWith("HTTP Error: 404 - ", missing.message);
    }

    [Fact]
    public async Task RestService_GetPutDeleteAnswerOrRethrow()
    {
        var rest = app.Service<IRestService>();
        var port = AppFixture.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener echoes the HTTP method in the message, so each call can prove which verb
        // was sent.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/fail" ? 500 : 200;
                var body = System.Text.Encoding.UTF8.GetBytes($"{{\"success\":true,\"message\":\"{context.Request.HttpMethod}\"}}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/ok";

        Assert.Equal("GET", (await rest.GetAsync<BaseResponse>(url)).message);
        Assert.Equal("PUT", (await rest.PutAsync<LoginRequest, BaseResponse>(url, new LoginRequest())).message);
        Assert.Equal("DELETE", (await rest.DeleteAsync<BaseResponse>(url)).message);
        // A 500 response still yields an object with success false and empty content, even though
        // the body claims success.
        var failed = await rest.GetAsync<NotificationsResponse>($"http://127.0.0.1:{port}/fail");
        Assert.False(failed.success);
        Assert.Empty(failed.content);

        listener.Stop();
        var mark = app.Mark();
        // Once the listener is stopped, DeleteAsync throws HttpRequestException, and the user
        // alert must still have been posted.
        await Assert.ThrowsAsync<HttpRequestException>(() => rest.DeleteAsync<BaseResponse>(url));
        app.Phone.WaitIdle();
        Assert.Contains("[Avviso] Errore: Si è verificato un errore durante l'eliminazione", app.Output(mark));
    }
}
