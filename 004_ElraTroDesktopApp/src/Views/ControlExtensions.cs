/*
 * Runs an action on a value, then returns that same value so calls can chain.
 */
namespace ElraTro.Desktop.App.Views
{
    internal static class ControlExtensions
    {
        public static T Also<T>(this T c, System.Action<T> a)
        {
            a(c);
            return c;
        }
    }
}
