// Stand-in for the product's HTTP API server: error answers {"error","message"} in the caller's language.
namespace ApiServer;

public static class Errors
{
    private static readonly Dictionary<string, (int Status, string Ru, string En)> Known = new()
    {
        ["unknown_token"] = (404, "Учётная запись не найдена", "Account not found"),
        ["unknown_code"] = (404, "Код входа неверен, устарел или уже использован", "The login code is wrong, expired or already used"),
        ["not_found"] = (404, "Не найдено", "Not found"),
        ["bad_request"] = (400, "Неверный запрос", "Bad request"),
        ["empty_message"] = (400, "Пустое сообщение", "The message is empty"),
        ["bad_attachment"] = (400, "Вложение не подходит: до 3 файлов, картинка JPEG/PNG до 2 МиБ или текст до 256 КиБ",
            "Attachment rejected: up to 3 files, a JPEG/PNG picture up to 2 MiB or text up to 256 KiB"),
        ["cannot_pay"] = (403, "Оплата для этой учётной записи недоступна", "Payment is not available for this account"),
    };

    /// <summary>The request's X-App-Lang value, empty when absent.</summary>
    public static string Lang(HttpContext ctx) => ctx.Request.Headers["X-App-Lang"].ToString().Trim();

    public static IResult Of(HttpContext ctx, string code)
    {
        var (status, ru, en) = Known[code];
        var message = Lang(ctx).StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? ru : en;
        return Results.Json(new { error = code, message }, statusCode: status);
    }
}
