/*
 * Login answer: the shared response fields plus the user's data.
 */
using DaltaNia.Services;

namespace DaltaNia.Models;

public class LoginResponse : BaseResponse
{
    public LoginContent content { get; set; }
}
