// Stand-in for the Burn engine (a host program, not rebuilt): keeps the bundle's variables, compares versions, and
// detects and plans the bundle's chain by raising the BA's events for each package. Apply installs nothing: it writes
// the planned state of each package to standard error.
namespace WixToolset.BootstrapperApplicationApi
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public interface IEngine
    {
        bool ContainsVariable(string name);

        long GetVariableNumeric(string name);

        void SetVariableNumeric(string name, long value);

        string GetVariableString(string name);

        string GetVariableVersion(string name);

        /// <returns>Less than 0 where version1 is older, 0 where equal, more than 0 where newer.</returns>
        int CompareVersions(string version1, string version2);

        void Detect();

        void Plan(LaunchAction action);

        void Apply(IntPtr hwndParent);

        void Quit(int exitCode);
    }

    public sealed class Engine : IEngine
    {
        private const int E_USER_CANCELLED = unchecked((int)0x800704C7); // HRESULT_FROM_WIN32(ERROR_CANCELLED)

        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
        private readonly List<ChainPackage> _chain;
        private readonly Dictionary<string, RequestState> _planned = new Dictionary<string, RequestState>();

        /// <param name="bundleDataFile">setup.xml: the bundle's version, its declared variables and its chain.</param>
        /// <param name="sourceProcessPath">The bundle's own path (WixBundleSourceProcessPath).</param>
        public Engine(string bundleDataFile, IBootstrapperCommand command, string sourceProcessPath)
        {
            var bundle = XElement.Load(bundleDataFile);
            foreach (var variable in bundle.Elements("Variable"))
            {
                var value = (string)variable.Attribute("Value");
                _variables[(string)variable.Attribute("Id")] = (string)variable.Attribute("Type") == "numeric" ? long.Parse(value) : (object)value;
            }

            _variables["WixBundleUILevel"] = (long)command.Display;
            _variables["WixBundleVersion"] = (string)bundle.Attribute("Version");
            _variables["WixBundleSourceProcessPath"] = sourceProcessPath;

            _chain = bundle.Element("Chain").Elements()
                .Select(package => new ChainPackage((string)package.Attribute("Id"), (string)package.Attribute("DetectCondition")))
                .ToList();
        }

        internal BootstrapperApplication Application { get; set; }

        public int ExitCode { get; private set; }

        public bool ContainsVariable(string name) => _variables.ContainsKey(name);

        public long GetVariableNumeric(string name) => Convert.ToInt64(Variable(name));

        public void SetVariableNumeric(string name, long value) => _variables[name] = value;

        public string GetVariableString(string name) => Variable(name)?.ToString();

        public string GetVariableVersion(string name) => Variable(name)?.ToString();

        public int CompareVersions(string version1, string version2)
        {
            var parts1 = VersionParts(version1);
            var parts2 = VersionParts(version2);
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                var part1 = i < parts1.Length ? parts1[i] : "0";
                var part2 = i < parts2.Length ? parts2[i] : "0";
                int result = ulong.TryParse(part1, out ulong number1) && ulong.TryParse(part2, out ulong number2)
                    ? number1.CompareTo(number2)
                    : string.Compare(part1, part2, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                {
                    return Math.Sign(result);
                }
            }

            return 0;
        }

        /// <summary>
        /// Real Burn's Detect only queues the work and returns at once, then raises the BA's events
        /// later on its own thread. This stub raises every event synchronously before it returns,
        /// so a BA gets DetectComplete within this call.
        /// </summary>
        public void Detect()
        {
            var begin = new DetectBeginEventArgs();
            Application.OnDetectBegin(begin);
            int status = begin.Cancel ? E_USER_CANCELLED : 0;

            foreach (var package in _chain.TakeWhile(_ => status == 0))
            {
                var args = new DetectPackageBeginEventArgs(package.Id);
                Application.OnDetectPackageBegin(args);
                if (args.Cancel)
                {
                    status = E_USER_CANCELLED;
                }

                // A package's DetectCondition names the variable that tells whether it is installed.
                package.Installed = package.DetectCondition != null && ContainsVariable(package.DetectCondition) && GetVariableNumeric(package.DetectCondition) != 0;
            }

            Application.OnDetectComplete(new DetectCompleteEventArgs(status));
        }

        /// <summary>
        /// Like Detect, this stub plans synchronously and raises PlanComplete before returning,
        /// while real Burn's Plan returns before the planning is done.
        /// </summary>
        public void Plan(LaunchAction action)
        {
            _planned.Clear();
            var begin = new PlanBeginEventArgs(_chain.Count);
            Application.OnPlanBegin(begin);
            int status = begin.Cancel ? E_USER_CANCELLED : 0;

            foreach (var package in begin.Cancel ? Enumerable.Empty<ChainPackage>() : _chain)
            {
                // Burn caches what it installs: an installed package is a cached one.
                var args = new PlanPackageBeginEventArgs(package.Id, Recommend(action, package.Installed), package.Installed);
                Application.OnPlanPackageBegin(args);
                _planned[package.Id] = args.State;
            }

            Application.OnPlanComplete(new PlanCompleteEventArgs(status));
        }

        public void Apply(IntPtr hwndParent)
        {
            foreach (var planned in _planned)
            {
                Console.Error.WriteLine($"Burn stand-in: apply {planned.Key} -> {planned.Value}");
            }
        }

        /// <summary>
        /// Real Burn's Quit shuts the engine down and ends the BA's run. This stub only records the
        /// code, which ManagedBootstrapperApplication.Run passes to Environment.Exit after the BA's
        /// Run returns.
        /// </summary>
        public void Quit(int exitCode) => ExitCode = exitCode;

        private object Variable(string name)
        {
            if (!_variables.TryGetValue(name, out var value))
            {
                throw new KeyNotFoundException($"No Burn variable '{name}'");
            }

            return value;
        }

        private static string[] VersionParts(string version) => version.Trim().TrimStart('v', 'V').Split('.');

        private static RequestState Recommend(LaunchAction action, bool installed)
        {
            switch (action)
            {
                case LaunchAction.Install:
                    return RequestState.Present;
                case LaunchAction.Uninstall:
                    return installed ? RequestState.Absent : RequestState.None;
                case LaunchAction.Cache:
                    return RequestState.Cache;
                default:
                    return RequestState.None;
            }
        }

        private sealed class ChainPackage
        {
            public ChainPackage(string id, string detectCondition)
            {
                Id = id;
                DetectCondition = detectCondition;
            }

            public string Id { get; }

            public string DetectCondition { get; }

            public bool Installed { get; set; }
        }
    }
}
