using KydlCore.Common;
using Jotunn.Entities;
using Jotunn.Managers;

namespace SteveTheTroll.Testing.Commands
{
    /// <summary>Shared base for Steve the Troll's console commands: each command implements just its
    /// own body in <see cref="Execute"/>.</summary>
    internal abstract class SttCommand : ConsoleCommand
    {
        /// <summary>
        /// Sealed so every command goes through Execute; Jotunn calls Run with the console
        /// arguments.
        /// </summary>
        public sealed override void Run(string[] args)
        {
            Execute(args);
        }

        protected abstract void Execute(string[] args);
    }
}
