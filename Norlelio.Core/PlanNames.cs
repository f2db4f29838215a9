using Norlelio.Core.L10n;

namespace Norlelio.Core;

/// <summary>
/// The one place the screens ask a plan's name.
/// </summary>
/// <remarks>
/// This asks the translated catalogue first and only falls back to the response's own name for a plan the app
/// does not know.
/// </remarks>
public static class PlanNames
{
    public static string Of(AccountState? state, string fallbackKey = "plan.active")
    {
        var code = state?.PlanCode;
        if (code is {Length: > 0})
        {
            var key = $"plan.name.{code}";
            var name = L.Get(key);
            // A result equal to the key is treated as "no translation for this plan code".
            if (name != key)
            {
                return name;
            }
        }

        // Order: catalogue name, then the server's name, then the translated fallback key.
        return state?.PlanName is {Length: > 0} fromServer ? fromServer : L.Get(fallbackKey);
    }
}
