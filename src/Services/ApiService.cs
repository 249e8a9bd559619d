/*
 * Wraps the notification back end's HTTP endpoints: each method builds a URL under one base
 * address and posts a request body through IRestService, returning the deserialized reply. Archive
 * and reply come in two forms, one that assembles the request from separate ids and one that
 * forwards a prepared request, and both forms post to the same endpoint. Only mark-as-read looks
 * up the user id itself, from IUserDataService.
 */
using DaltaNia.Models;

namespace DaltaNia.Services;

public class ApiService : IApiService
{
    private readonly IRestService _restService;
    private readonly IUserDataService _userDataService;
    /// <summary>
    /// The base address is read once per instance from the DALTANIA_API_URL environment variable;
    /// the built-in default applies only when the variable is not set. Every endpoint path is
    /// appended to it, so a base ending in /api/1.1 gives .../api/1.1/notifications/login.
    /// </summary>
    private readonly string _baseUrl = Environment.GetEnvironmentVariable("DALTANIA_API_URL") ?? "https://serviceapi.alerts.example/api/1.1";
    
    public ApiService(IRestService restService, IUserDataService userDataService)
    {
        _restService = restService;
        _userDataService = userDataService;
    }
    
    public async Task<LoginResponse> LoginAsync(LoginRequest request)
    {
        var url = $"{_baseUrl}/notifications/login";
        return await _restService.PostAsync<LoginRequest, LoginResponse>(url, request);
    }
    
    public async Task<NotificationsResponse> CheckNotificationsAsync(CheckMessagesRequest request)
    {
        var url = $"{_baseUrl}/notifications/checkmessages";
        return await _restService.PostAsync<CheckMessagesRequest, NotificationsResponse>(url, request);
    }
    
    /// <summary>
    /// userId goes into the uniqueid field, so the body matches what the request-taking overload
    /// below sends.
    /// </summary>
    public async Task<BaseResponse> ArchiveNotificationAsync(string notificationId, string userId)
    {
        var url = $"{_baseUrl}/notifications/archive";
        
        var request = new ArchiveNotificationRequest
        {
            uniqueid = userId,
            notificationid = notificationId
        };
        
        return await _restService.PostAsync<ArchiveNotificationRequest, BaseResponse>(url, request);
    }
    
    public async Task<BaseResponse> ArchiveNotificationAsync(ArchiveNotificationRequest request)
    {
        var url = $"{_baseUrl}/notifications/archive";
        
        return await _restService.PostAsync<ArchiveNotificationRequest, BaseResponse>(url, request);
    }
    
    public async Task<BaseResponse> ReplyToNotificationAsync(string notificationId, string userId, string replyText)
    {
        var url = $"{_baseUrl}/notifications/userreply";
        
        var request = new ReplyNotificationRequest
        {
            uniqueid = userId,
            text = replyText,
            notificationid = notificationId
        };
        
        return await _restService.PostAsync<ReplyNotificationRequest, BaseResponse>(url, request);
    }
    
    public async Task<BaseResponse> ReplyToNotificationAsync(ReplyNotificationRequest request)
    {
        var url = $"{_baseUrl}/notifications/userreply";
        
        return await _restService.PostAsync<ReplyNotificationRequest, BaseResponse>(url, request);
    }
    
    public async Task<BaseResponse> MarkNotificationAsReadAsync(string notificationId)
    {
        // Unlike archive and reply, the user id comes from stored user data rather than a
        // parameter. The body is a plain dictionary whose keys mirror the uniqueid and
        // notificationid fields of the typed requests.
        var userId = _userDataService.GetUserId();
        var url = $"{_baseUrl}/notifications/markread";
        
        var request = new Dictionary<string, string>
        {
            { "uniqueid", userId },
            { "notificationid", notificationId }
        };

        return await _restService.PostAsync<Dictionary<string, string>, BaseResponse>(url, request);
    }
}
