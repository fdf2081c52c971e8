/*
 * Maps Bluetooth failures to BluetoothIssue categories, and each category to a Russian message for
 * the user. AncsConnectionException carries an issue and the step that failed, and takes its
 * message from Explain. Classify reads that issue back from the exception and sorts every other
 * exception type by its kind.
 */
namespace DaltaVo.Services;

public sealed record BluetoothProbeResult(bool Ready, BluetoothIssue Issue, string Message)
{
    /// <summary>
    /// Stays empty when no step is recorded.
    /// </summary>
    public string DiagnosticStep { get; init; } = "";
}

internal sealed class AncsConnectionException : IOException
{
    public BluetoothIssue Issue { get; }
    public string Step { get; }
    /// <summary>
    /// The base IOException message is the text Explain gives for the issue, and the step defaults
    /// to empty.
    /// </summary>
    public AncsConnectionException(BluetoothIssue issue, string step = "") : base(BluetoothDiagnostics.Explain(issue)) { Issue = issue; Step = step; }
}

internal static class BluetoothDiagnostics
{
    /// <summary>
    /// Cancellation and timeouts both count as Timeout, and any unrecognized exception becomes
    /// ConnectionLost.
    /// </summary>
    public static BluetoothIssue Classify(Exception error) => error switch
    {
        AncsConnectionException typed => typed.Issue,
        UnauthorizedAccessException => BluetoothIssue.AccessDenied,
        OperationCanceledException or TimeoutException => BluetoothIssue.Timeout,
        _ => BluetoothIssue.ConnectionLost,
    };

    /// <summary>
    /// ConnectionLost and any value without its own case fall through to the generic
    /// lost-connection message.
    /// </summary>
    public static string Explain(BluetoothIssue issue) => issue switch
    {
        BluetoothIssue.DeviceUnavailable => "iPhone недоступен. Включите Bluetooth на телефоне и ПК, проверьте сопряжение и расстояние.",
        BluetoothIssue.AccessDenied => "Доступ к Bluetooth запрещён. Разрешите доступ DaltaVo в Windows и обмен уведомлениями на iPhone.",
        BluetoothIssue.AncsUnavailable => "iPhone не предоставил уведомления. На телефоне откройте Bluetooth → ⓘ рядом с ПК → Показ системных уведомлений. Если пункта нет, восстановите привязку через «Связь с телефоном».",
        BluetoothIssue.Timeout => "iPhone не ответил вовремя. Проверьте Bluetooth и разрешение на обмен уведомлениями.",
        BluetoothIssue.ChannelConflict => "Ответ iPhone не совпал с запросом DaltaVo. Закройте другую программу, читающую уведомления, например «Связь с телефоном», не удаляя привязку iPhone, и переподключитесь.",
        BluetoothIssue.StorageUnavailable => "Не удалось сохранить уведомление. Проверьте место на диске и доступ к папке DaltaVo; повторяем запись.",
        BluetoothIssue.QueueOverflow => "Слишком много уведомлений. Соединение будет восстановлено; часть событий могла не сохраниться.",
        _ => "Связь с iPhone прервалась. Проверьте Bluetooth и разрешение на обмен уведомлениями.",
    };
}
