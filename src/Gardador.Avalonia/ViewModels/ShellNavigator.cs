/*
 * Holds one shared static string callback that any code can assign or invoke.
 */
using System;

namespace Gardador.Avalonia.ViewModels
{
    public static class ShellNavigator
    {
        /// <summary>
        /// Null until assigned; invoking it unassigned throws NullReferenceException.
        /// </summary>
        public static Action<string> Navigate;
    }
}
