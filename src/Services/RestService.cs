/*
 * Sends JSON over HTTP with Newtonsoft.Json and turns each answer into a typed response object.
 * GET, POST, PUT and DELETE share one pattern: on a success status the body is deserialized with
 * the date converter. A null deserialization result or a non-success status is replaced by a
 * failure object from CreateDefaultErrorResponse. That helper knows only LoginResponse,
 * BaseResponse and NotificationsResponse and throws InvalidOperationException for any other type.
 * On exceptions each method reports through the error-handling service; GET, PUT and DELETE then
 * rethrow, while POST returns a failure object carrying the network error text.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using DaltaNia.Converters;
using DaltaNia.Models;

namespace DaltaNia.Services;

/// <summary>
/// Implementazione semplificata del servizio REST
/// </summary>
public class RestService : IRestService
{
    /// <summary>
    /// One client is created in the constructor and reused for every request. It has no base
    /// address, so each uri passed in must be absolute.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly IErrorHandlingService _errorHandlingService;

    public RestService(IErrorHandlingService errorHandlingService)
    {
        _httpClient = new HttpClient();
        _errorHandlingService = errorHandlingService;
    }

    // Helper method to create default error response
    private TResponse CreateDefaultErrorResponse<TResponse>(string errorMessage = "Errore generico di comunicazione con il server") where TResponse : class
    {
        // The type checks are exact, so a subclass of one of these three types falls through to
        // the exception. The as cast cannot yield null here because the type has already matched.
        if (typeof(TResponse) == typeof(LoginResponse))
        {
            return new LoginResponse 
            { 
                success = false, 
                message = errorMessage
            } as TResponse;
        }
        
        if (typeof(TResponse) == typeof(BaseResponse))
        {
            return new BaseResponse 
            { 
                success = false, 
                message = errorMessage
            } as TResponse;
        }
        
        if (typeof(TResponse) == typeof(NotificationsResponse))
        {
            return new NotificationsResponse 
            { 
                success = false, 
                message = errorMessage,
                content = new List<Notification>()
            } as TResponse;
        }
        
        // Reached for any other TResponse. Inside the request methods, this exception lands in
        // their catch blocks.
        throw new InvalidOperationException($"Non è possibile creare una risposta di errore predefinita per il tipo {typeof(TResponse).Name}");
    }

    /// <summary>
    /// Esegue una richiesta GET e deserializza la risposta
    /// </summary>
    public async Task<TResponse> GetAsync<TResponse>(string uri) where TResponse : class
    {
        try
        {
            var response = await _httpClient.GetAsync(uri);
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new NewtonsoftMicrosoftDateTimeConverter());
                // JsonConvert returns null for a body that is empty or the literal null. That
                // result is swapped below for a failure object, so callers never receive null.
                var result = JsonConvert.DeserializeObject<TResponse>(content, settings);
                
                // If TResponse is not one of the three known types, the helper throws here; the
                // exception is caught below, reported and rethrown.
                if (result == null)
                {
                    result = CreateDefaultErrorResponse<TResponse>();
                }
                
                return result;
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                // Any non-success status, such as 404 or 500, returns a failure object with the
                // default message rather than throwing.
                return CreateDefaultErrorResponse<TResponse>();
            }
        }
        catch (Exception ex)
        {
            await Task.Run(async () =>
            {
                await _errorHandlingService.HandleExceptionAsync(ex, "Si è verificato un errore durante la richiesta di dati dal server.", "API GET Error");
            });
            // Rethrows after reporting, so callers of GET must handle transport and JSON errors
            // themselves.
            throw;
        }
    }

    /// <summary>
    /// Esegue una richiesta POST e deserializza la risposta
    /// </summary>
    public async Task<TResponse> PostAsync<TRequest, TResponse>(string uri, TRequest data) where TResponse : class
    {
        try
        {
            var json = JsonConvert.SerializeObject(data);
            // Only the URI is logged, not the serialized payload.
            Console.WriteLine($"API Request to {uri}");
            
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync(uri, content);
            
            // The body is read before the status check so that it can go into the error message on
            // failure.
            var responseContent = await response.Content.ReadAsStringAsync();
            // Only the status is written to the console; the body may carry the user's login data.
            Console.WriteLine($"API Response: {(int)response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new NewtonsoftMicrosoftDateTimeConverter());
                var result = JsonConvert.DeserializeObject<TResponse>(responseContent, settings);
                
                if (result == null)
                {
                    result = CreateDefaultErrorResponse<TResponse>();
                }
                
                return result;
            }
            else
            {
                // Example: a 401 response with body "denied" produces the message "HTTP Error: 401
                // - denied".
                var errorMessage = $"HTTP Error: {(int)response.StatusCode} - {responseContent}";
                return CreateDefaultErrorResponse<TResponse>(errorMessage);
            }
        }
        catch (Exception ex)
        {
            await Task.Run(async () =>
            {
                await _errorHandlingService.HandleExceptionAsync(ex, "Si è verificato un errore durante la comunicazione con il server.", "API Communication Error");
            });
            // Example: an exception "Connection failure" with an inner exception "timeout" gives
            // "Network Error: Connection failure - timeout".
            string errorMessage = $"Network Error: {ex.Message}";
            if (ex.InnerException != null)
            {
                errorMessage += $" - {ex.InnerException.Message}";
            }
            
            // For the three known types, a POST failure returns a failure object instead of
            // throwing. For any other TResponse, the helper's InvalidOperationException reaches
            // the caller.
            try
            {
                return CreateDefaultErrorResponse<TResponse>(errorMessage);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
        }
    }
    
    /// <summary>
    /// Esegue una richiesta PUT e deserializza la risposta
    /// </summary>
    public async Task<TResponse> PutAsync<TRequest, TResponse>(string uri, TRequest data) where TResponse : class
    {
        try
        {
            var json = JsonConvert.SerializeObject(data);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await _httpClient.PutAsync(uri, content);
            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new NewtonsoftMicrosoftDateTimeConverter());
                var result = JsonConvert.DeserializeObject<TResponse>(responseContent, settings);
                
                if (result == null)
                {
                    result = CreateDefaultErrorResponse<TResponse>();
                }
                
                return result;
            }
            else
            {
                // As with GET, a non-success status returns a generic failure object.
                return CreateDefaultErrorResponse<TResponse>();
            }
        }
        catch (Exception ex)
        {
            await Task.Run(async () =>
            {
                await _errorHandlingService.HandleExceptionAsync(ex, "Si è verificato un errore durante l'aggiornamento dei dati sul server.", "API PUT Error");
            });
            throw;
        }
    }
    
    /// <summary>
    /// Esegue una richiesta DELETE e deserializza la risposta
    /// </summary>
    public async Task<TResponse> DeleteAsync<TResponse>(string uri) where TResponse : class
    {
        try
        {
            var response = await _httpClient.DeleteAsync(uri);
            
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new NewtonsoftMicrosoftDateTimeConverter());
                var result = JsonConvert.DeserializeObject<TResponse>(content, settings);
                
                if (result == null)
                {
                    result = CreateDefaultErrorResponse<TResponse>();
                }
                
                return result;
            }
            else
            {
                return CreateDefaultErrorResponse<TResponse>();
            }
        }
        catch (Exception ex)
        {
            await Task.Run(async () =>
            {
                await _errorHandlingService.HandleExceptionAsync(ex, "Si è verificato un errore durante l'eliminazione dei dati sul server.", "API DELETE Error");
            });
            // Like GET and PUT, DELETE reports the exception and then rethrows it to the caller.
            throw;
        }
    }
}
