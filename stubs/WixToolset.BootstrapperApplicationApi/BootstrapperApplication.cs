// Stand-in for the WiX BA API: the BA base class, the command Burn was started with, and Burn's start of a BA.
namespace WixToolset.BootstrapperApplicationApi
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }

        Display Display { get; }
    }

    public sealed class BootstrapperCommand : IBootstrapperCommand
    {
        public BootstrapperCommand(LaunchAction action, Display display)
        {
            Action = action;
            Display = display;
        }

        public LaunchAction Action { get; }

        public Display Display { get; }

        /// <summary>Burn's command line: -q/-quiet (no UI), -passive, -uninstall, -cache; by default install with full UI.</summary>
        public static BootstrapperCommand Parse(IEnumerable<string> arguments)
        {
            var action = LaunchAction.Install;
            var display = Display.Full;
            foreach (var argument in arguments)
            {
                switch (argument.TrimStart('-', '/').ToLowerInvariant())
                {
                    case "q":
                    case "quiet":
                        display = Display.None;
                        break;
                    case "passive":
                        display = Display.Passive;
                        break;
                    case "uninstall":
                        action = LaunchAction.Uninstall;
                        break;
                    case "cache":
                        action = LaunchAction.Cache;
                        break;
                }
            }

            return new BootstrapperCommand(action, display);
        }
    }

    public abstract class BootstrapperApplication
    {
        protected IEngine engine;

        protected IBootstrapperCommand Command { get; private set; }

        public event EventHandler<DetectBeginEventArgs> DetectBegin;

        public event EventHandler<DetectPackageBeginEventArgs> DetectPackageBegin;

        public event EventHandler<DetectCompleteEventArgs> DetectComplete;

        public event EventHandler<PlanBeginEventArgs> PlanBegin;

        public event EventHandler<PlanPackageBeginEventArgs> PlanPackageBegin;

        public event EventHandler<PlanCompleteEventArgs> PlanComplete;

        /// <summary>The BA's run: Burn calls it once the engine and the command are handed in; the BA ends it with engine.Quit.</summary>
        protected abstract void Run();

        internal void Run(IEngine engine, IBootstrapperCommand command)
        {
            this.engine = engine;
            Command = command;
            Run();
        }

        internal void OnDetectBegin(DetectBeginEventArgs args) => DetectBegin?.Invoke(this, args);

        internal void OnDetectPackageBegin(DetectPackageBeginEventArgs args) => DetectPackageBegin?.Invoke(this, args);

        internal void OnDetectComplete(DetectCompleteEventArgs args) => DetectComplete?.Invoke(this, args);

        internal void OnPlanBegin(PlanBeginEventArgs args) => PlanBegin?.Invoke(this, args);

        internal void OnPlanPackageBegin(PlanPackageBeginEventArgs args) => PlanPackageBegin?.Invoke(this, args);

        internal void OnPlanComplete(PlanCompleteEventArgs args) => PlanComplete?.Invoke(this, args);
    }

    public static class ManagedBootstrapperApplication
    {
        /// <summary>The bundle's data (version, variables, chain), beside the BA.</summary>
        public const string BUNDLE_DATA_FILE = "setup.xml";

        /// <summary>Does Burn's part: reads the command line, hands the BA its engine and command, runs it, and ends the
        /// process with the code the BA quit with.</summary>
        public static void Run(BootstrapperApplication application)
        {
            var command = BootstrapperCommand.Parse(Environment.GetCommandLineArgs().Skip(1));
            var bundleDataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BUNDLE_DATA_FILE);
            var engine = new Engine(bundleDataFile, command, Assembly.GetEntryAssembly().Location) { Application = application };

            application.Run(engine, command);
            Environment.Exit(engine.ExitCode);
        }
    }
}
