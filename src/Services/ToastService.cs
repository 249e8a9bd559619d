/*
 * Shows a short message as a fading dark box near the bottom of the screen by pushing a
 * transparent modal page over the app's main page. ShowToastAsync runs entirely on the main
 * thread. It builds the frame and pushes the modal, fades in to 0.7 opacity over 150 ms, waits the
 * given duration or two seconds, and fades out. It then pops its modal once that modal is on top.
 * Nothing is shown when there is no MainPage, and any exception is swallowed. ShowToast starts the
 * same work without awaiting it.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace DaltaNia.Services;

public class ToastService : IToastService
{
    private const double ToastOpacity = 0.7; // Valore prossimo al 70%
    private const int ToastFontSize = 14;
    private readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(2);

    public async Task ShowToastAsync(string message, TimeSpan? duration = null)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                var currentPage = Application.Current?.MainPage;
                if (currentPage == null) return;
                
                var toastFrame = new Frame
                {
                    BackgroundColor = Colors.Black,
                    Opacity = ToastOpacity,
                    CornerRadius = 10,
                    Padding = new Thickness(12, 8),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 0, 30),
                    Content = new Label
                    {
                        Text = message,
                        TextColor = Colors.White,
                        FontSize = ToastFontSize,
                        HorizontalTextAlignment = TextAlignment.Center
                    }
                };

                var modalPage = new ContentPage
                {
                    Content = new Grid
                    {
                        Children = { toastFrame }
                    },
                    BackgroundColor = Colors.Transparent
                };

                Grid.SetRow(toastFrame, 0);
                Grid.SetColumn(toastFrame, 0);
                toastFrame.HorizontalOptions = LayoutOptions.Center;
                toastFrame.VerticalOptions = LayoutOptions.End;

                await currentPage.Navigation.PushModalAsync(modalPage);

                // The frame is built at 0.7 opacity, so it is reset to 0 after the push; this
                // makes FadeTo animate in from invisible.
                toastFrame.Opacity = 0;
               
                await toastFrame.FadeTo(ToastOpacity, 150);
             
                // A null duration uses the two-second default; a duration of five seconds keeps
                // the toast fully visible for five seconds between the two 150 ms fades.
                await Task.Delay(duration ?? DefaultDuration);

                await toastFrame.FadeTo(0, 150);
                // The pop removes whatever modal is on top, so a modal pushed meanwhile is left to
                // close first; a toast already gone from the stack is not popped again.
                while (currentPage.Navigation.ModalStack.Contains(modalPage) && currentPage.Navigation.ModalStack[^1] != modalPage)
                    await Task.Delay(100);
                if (currentPage.Navigation.ModalStack.Contains(modalPage))
                    await currentPage.Navigation.PopModalAsync();
            }
            catch (Exception)
            {
            }
        });
    }

    public void ShowToast(string message)
    {
        // The task is discarded, so the caller returns at once. ShowToastAsync catches its own
        // exceptions inside, so failures are not seen here.
        _ = ShowToastAsync(message);
    }
}
