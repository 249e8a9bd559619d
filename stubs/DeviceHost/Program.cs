// The start on this machine: turns the phone on with the real app, then reads the user's
// commands, one a line, from the keyboard or a pipe.
using DaltaNia.DeviceHost;

var preferencesPath = Environment.GetEnvironmentVariable("DALTANIA_PREFERENCES")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltaNia", "preferences.json");
var phone = Phone.Start(preferencesPath);
Console.WriteLine(phone.Look());
Console.WriteLine("Comandi: tap N, type N TESTO, look, notifications, open K, sleep, resume, wait SECONDI, quit");

string? line;
while ((line = Console.ReadLine()) != null && phone.Send(line))
{
}
