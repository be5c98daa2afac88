/*
 * Maps a gambler death outcome to a display line, in English or Russian.
 */
namespace SynoRio.Roles;

internal static class GamblerDeathOutcomeText
{
    /// <summary>
    /// Any outcome without its own case gets the plain death text.
    /// </summary>
    internal static string English(GamblerDeathOutcome outcome) =>
        outcome switch
        {
            GamblerDeathOutcome.SpendLifeInPlace => "One extra life spent. HP restored in place.",
            GamblerDeathOutcome.Revive => "Death. Spend an extra life.",
            GamblerDeathOutcome.RestartLevel => "Level restarts. You start with 1 HP.",
            _ => "Death."
        };

    internal static string Russian(GamblerDeathOutcome outcome) =>
        outcome switch
        {
            GamblerDeathOutcome.SpendLifeInPlace => "Потрачена доп. жизнь. HP восстановлено на месте.",
            GamblerDeathOutcome.Revive => "Смерть. Тратится доп. жизнь.",
            GamblerDeathOutcome.RestartLevel => "Перезапуск уровня. У тебя 1 HP.",
            _ => "Смерть."
        };
}
