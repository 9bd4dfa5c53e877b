/*
 * Lets callers raise success, error and information notifications, each with a title and a
 * message.
 */
namespace PSLauncher.App.Services;

/// <summary>Wrapper minimal autour des toasts Windows 10/11.</summary>
public interface IToastService
{
    void ShowSuccess(string title, string message);
    void ShowError(string title, string message);
    void ShowInfo(string title, string message);
}
