/*
 * Exposes one fixed string constant to code in this assembly.
 */
namespace DormeTec {
    internal static class Ver {
        /// <summary>
        /// Being const, its value is compiled into each place that uses it.
        /// </summary>
        public const string Text = "20261204-40";
    }
}
