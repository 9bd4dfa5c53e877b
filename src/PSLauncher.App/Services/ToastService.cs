/*
 * Shows Windows toast notifications made of a title, a message and fixed attribution text. All
 * three public methods build the same toast. Display failures are logged as warnings and never
 * reach the caller.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Toolkit.Uwp.Notifications;

namespace PSLauncher.App.Services;

/// <summary>
/// Notifications Windows native pour les évènements clés
/// (install complete, update available, error). Simple fire-and-forget,
/// pas d'action callback.
/// </summary>
public sealed class ToastService : IToastService
{
    private readonly ILogger<ToastService> _logger;

    public ToastService(ILogger<ToastService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The three kinds share identical content and attribution, so success, error and info look the
    /// same on screen.
    /// </summary>
    public void ShowSuccess(string title, string message) => Show(title, message, attribution: "WELRERIO");
    public void ShowError(string title, string message) => Show(title, message, attribution: "WELRERIO");
    public void ShowInfo(string title, string message) => Show(title, message, attribution: "WELRERIO");

    private void Show(string title, string message, string attribution)
    {
        try
        {
            new ToastContentBuilder()
                .AddText(title)
                .AddText(message)
                .AddAttributionText(attribution)
                .Show();
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging, so a notification failure cannot interrupt
            // the operation that reported the event.
            _logger.LogWarning(ex, "Failed to show Windows toast");
        }
    }
}
