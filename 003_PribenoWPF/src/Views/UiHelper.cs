/*
 * Provides Also, which runs an action on a value and returns it.
 */
namespace Pribeno.WPF.Views;

internal static class UiHelper
{
    public static T Also<T>(this T element, Action<T> action)
    {
        action(element);
        return element;
    }
}
