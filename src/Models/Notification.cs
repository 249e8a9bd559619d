using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNia.Models;

/// <summary>
/// A message that the website sent to the user. The list changes hasreplied, reply_date and
/// retrieve_date on a shown card, so those raise change notifications.
/// </summary>
public class Notification : INotifyPropertyChanged
{
    private bool _hasreplied;
    private DateTime? _replyDate;
    private DateTime? _retrieveDate;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string id { get; set; }
    public string title { get; set; }
    public string text { get; set; }
    public string link { get; set; }
    public string imageurl { get; set; }
    public DateTime? creationdate { get; set; }
    public bool allowreply { get; set; }

    public DateTime? retrieve_date
    {
        get => _retrieveDate;
        set { _retrieveDate = value; OnPropertyChanged(); }
    }

    public DateTime? reply_date
    {
        get => _replyDate;
        set { _replyDate = value; OnPropertyChanged(); }
    }

    public bool hasreplied
    {
        get => _hasreplied;
        set
        {
            _hasreplied = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanReply));
        }
    }

    // Il pulsante Rispondi è attivo solo se la risposta è permessa e non è già stata inviata
    public bool CanReply => allowreply && !hasreplied;

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
