/*
 * Holds app-wide ReactiveUI interactions as static fields, so code that raises one and code that
 * registers its handler share the same instance. Each interaction pairs an input type with the
 * result type its handler returns.
 */
using ReactiveUI;
using System.Reactive;

namespace MisaZa.Interactions
{
    class CommonInteractions
    {
        public static readonly Interaction<string, bool> CheckToProceed = new Interaction<string, bool>();
        public static readonly Interaction<string, string> GetStringResponse = new Interaction<string, string>();
        public static readonly Interaction<string, string> SelectFolder = new Interaction<string, string>();
        public static readonly Interaction<string, string[]> SelectFiles = new Interaction<string, string[]>();
        public static readonly Interaction<(string, string), string> SelectFile = new Interaction<(string, string), string>();
        public static readonly Interaction<Unit, Unit> CloseLoginDialog = new Interaction<Unit, Unit>();
    }
}
