// The host's (MEKM's) part, and no more: configures logging, registers the host services, sets the data provider,
// creates the driver named on the command line, and on ConnectionReady prints what the connection says, makes the
// proxy calls or runs the order named on the command line, prints the results, then stops the driver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using MekmApi.Common;
using MekmApi.EasyReport.Api.Services;
using MekmApi.Mekm.Api.Services;
using OBRELIA.Obdario.IndoorLocator.Api;
using OBRELIA.Obdario.NetManager;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Driver.Impl;
using OBRELIA.Obdario.NetManager.HybridTypeStrategy;
using OBRELIA.Obdario.NetManager.HybridTypeStrategy.Impl;

/// <summary>
/// All state is static: Main fills it from the command line, and OnConnectionReady reads it for
/// every connection of every driver and counts the connections it has handled.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Each entry is "Name" or "Name:arg,arg". Call invokes the entries in the given order on every
    /// ready connection.
    /// </summary>
    private static readonly List<string> Calls = new List<string>();
    /// <summary>
    /// This is a list, not a dictionary, so the same kind may be given twice. Each kind is appended
    /// to "LoadFirmware" to find the proxy method, and each value is a file path.
    /// </summary>
    private static readonly List<KeyValuePair<string, string>> Firmware = new List<KeyValuePair<string, string>>();
    /// <summary>
    /// Null means no order is run; otherwise the whole file text goes to ExecuteOrder.
    /// </summary>
    private static string _orderFile;
    /// <summary>
    /// -1 turns aborting off. With 30, the first progress report at 30 % or more calls AbortOrder,
    /// and so does each later report, because nothing records that the abort was already requested.
    /// </summary>
    private static int _abortAt = -1;
    /// <summary>
    /// Set applies these to every driver in command-line order, so a later entry for the same
    /// member overwrites an earlier one.
    /// </summary>
    private static readonly List<string> DriverSettings = new List<string>();
    /// <summary>
    /// Only parani reads this. The i-th endpoint here goes with the i-th access point address.
    /// </summary>
    private static string _listen;
    private static bool _active;
    /// <summary>
    /// Only the exact text "smartlock" selects SmartLockStrategy; null or any other text gives
    /// GalnetorStrategy.
    /// </summary>
    private static string _strategy;
    private static bool _programCable;
    private static readonly List<string> Icons = new List<string>();
    /// <summary>
    /// A MAC in colon form becomes a Bluetooth address and anything else a WLAN address. Null means
    /// no connect request is made.
    /// </summary>
    private static string _connectTo;
    /// <summary>
    /// The number of ConnectionReady handlings Main waits for before it stops the drivers.
    /// </summary>
    private static int _connections = 1;
    /// <summary>
    /// Changed only through Interlocked, so concurrent handlers each count exactly once.
    /// </summary>
    private static int _handled;
    /// <summary>
    /// Set by the handler that brings _handled to _connections. Main waits on it with the timeout.
    /// </summary>
    private static readonly ManualResetEvent Done = new ManualResetEvent(false);

    /// <summary>
    /// Exit codes: 2 for a usage error or unknown option, 1 when a start fails or not all
    /// connections were handled in time, 0 otherwise.
    /// </summary>
    private static int Main(string[] args)
    {
        // The driver name and its address are positional and required; all options follow from
        // index 2.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: NetManager.Example <driver> <address> [--log path | --telnet port] [--level ALL|NORMAL|WARN] [--call Name[:arg,...]]... " +
                                    "[--order file.xml] [--abort-at percent] [--firmware Kind=file]... [--module hexAddress=dbId=name]... " +
                                    "[--person transponder=name]... [--timeout seconds] [--set DriverProperty=value[,value...]]... [--not-needed] [--active] [--listen host:port[,host:port...]] " +
                                    "[--connect-to host|MAC] [--connections N] [--icons hexAddress=dbId=icon[,icon...]]...");
            Console.Error.WriteLine("drivers: connserver <listenHost:port>");
            Console.Error.WriteLine("         btconnserver <listenHost:port>, cellular <listenHost:port>, pollingip <host>[,<host>...], easypoint <host:port>");
            Console.Error.WriteLine("         ap3201 <apHost>[,<apHost>...] [--active], parani <apHost>[,<apHost>...] --listen <host:port>[,<host:port>...] [--active]");
            Console.Error.WriteLine("         serial <port> | ftdi <COMname|locationId> [--strategy galnetor|smartlock] [--program-cable]");
            Console.Error.WriteLine("         btstick <passive|active> (radio and devices: NETMANAGER_BT_* settings)");
            return 2;
        }
        var dataProvider = new DataProvider();
        var moduleService = new MekmModuleService();
        var timeout = 60;
        // An option with a value consumes the next argument by advancing i once more. When such an
        // option is the last argument, value is null and the cases that parse or split it throw.
        for (var i = 2; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--log": Logging.Configure(value); i++; break;
                case "--telnet": Logging.TelnetPort = int.Parse(value); Logging.ConfigureTelnetOnly(); i++; break;
                // Enum.Parse is case-sensitive here, so the level must match the enum member name
                // exactly, for example ALL.
                case "--level": Logging.SetLevel((Logging.ObreliaDebugLevel)Enum.Parse(typeof(Logging.ObreliaDebugLevel), value)); i++; break;
                case "--call": Calls.Add(value); i++; break;
                case "--order": _orderFile = value; i++; break;
                case "--abort-at": _abortAt = int.Parse(value); i++; break;
                case "--timeout": timeout = int.Parse(value); i++; break;
                // Flags take no value, so i is not advanced.
                case "--active": _active = true; break;
                case "--listen": _listen = value; i++; break;
                case "--strategy": _strategy = value; i++; break;
                case "--program-cable": _programCable = true; break;
                case "--connect-to": _connectTo = value; i++; break;
                case "--connections": _connections = int.Parse(value); i++; break;
                case "--icons": Icons.Add(value); i++; break;
                case "--firmware":
                    // Only the parts around the first '=' are used: "X=fw.bin" gives kind X and
                    // path fw.bin, and any text after a second '=' is dropped.
                    var fw = value.Split('=');
                    Firmware.Add(new KeyValuePair<string, string>(fw[0], fw[1]));
                    i++;
                    break;
                case "--module":
                    var m = value.Split('=');
                    // The address is hexadecimal: "1A2B=7=Truck" gives address 0x1A2B (6699),
                    // database id 7 and name Truck.
                    var address = uint.Parse(m[0], NumberStyles.HexNumber);
                    // A repeated address overwrites the name in the data provider but still adds
                    // another module to the service.
                    dataProvider.ModuleNames[address] = m[2];
                    // The id passed is the service's current module count plus one, and the
                    // address is cast to int.
                    moduleService.AddModule(moduleService.Modules.Count + 1, int.Parse(m[1]), (int) address, m[2]);
                    i++;
                    break;
                case "--set":
                    DriverSettings.Add(value);
                    i++;
                    break;
                case "--not-needed":
                    dataProvider.Needed = false;
                    break;
                case "--person":
                    var p = value.Split('=');
                    // The transponder is parsed as a decimal long; for a repeated transponder the
                    // last name wins.
                    dataProvider.PersonNames[long.Parse(p[0])] = p[1];
                    i++;
                    break;
                default:
                    // Returns before any service is registered or any driver is created.
                    Console.Error.WriteLine("unknown option " + args[i]);
                    return 2;
            }
        }

        // Kept in locals as well as registered, so the data they received can be printed after the
        // drivers stop.
        var indoorLocator = new IndoorLocatorService();
        var easyReport = new EasyReportService();
        IocUtil.Register<IIndoorLocatorService>(indoorLocator);
        IocUtil.Register<IMekmModuleService>(moduleService);
        IocUtil.Register<IEasyReportService>(easyReport);
        // All host services and the data provider are in place before any driver is created.
        NetManager.DataProvider = dataProvider;
        foreach (var icons in Icons)
        {
            var parts = icons.Split('=');
            // "1A2B=7=red,green" sends address 0x1A2B, database id 7 and the two icons red and
            // green.
            NetManager.UpdateModuleStatusIcons(uint.Parse(parts[0], NumberStyles.HexNumber), int.Parse(parts[1]), parts[2].Split(','));
        }

        // ap3201 and parani give one driver per address. An unknown name makes CreateDriver throw
        // ArgumentException.
        var drivers = CreateDrivers(args[0], args[1]);
        // Every driver is prepared before any is started, so event handlers and --set values are
        // in place before the first Start.
        foreach (var driver in drivers)
        {
            Prepare(driver);
        }
        try
        {
            foreach (var driver in drivers)
            {
                driver.Start();
            }
        }
        catch (Exception ex)
        {
            // If any Start throws, all drivers, started or not, are disposed without Stop, and no
            // summary is printed.
            Console.WriteLine($"Start failed: {ex.GetType().Name} {ex.Message}");
            drivers.ForEach(d => d.Dispose());
            return 1;
        }
        if (_connectTo != null)
        {
            // Matches six two-digit hex groups joined by ':', as in 00:11:22:33:44:55. Dashed or
            // bare hex falls to the WLAN branch.
            var mac = Regex.IsMatch(_connectTo, "^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$");
            var module = mac ? new BluetoothAddress(PhysicalAddress.Parse(_connectTo), null) : (ModuleAddress)new WlanAddress(_connectTo);
            // The same module address is passed to every driver.
            drivers.ForEach(d => d.ConnectToModule(module));
        }
        // WaitOne returns false when the timeout passes first. With --connections 3 and two
        // connections handled within 60 s, this prints "2 of 3 connections within 60 s".
        var ok = Done.WaitOne(TimeSpan.FromSeconds(timeout));
        if (!ok)
        {
            Console.WriteLine($"{_handled} of {_connections} connections within {timeout} s");
        }
        // Runs whether or not the wait succeeded, so drivers are always stopped and disposed
        // before the summary.
        foreach (var driver in drivers)
        {
            driver.Stop();
            driver.Dispose();
        }

        Console.WriteLine("Host services received:");
        Console.WriteLine($"  drivers created {indoorLocator.DriversCreated.Count}, started {indoorLocator.DriversStarted.Count}, " +
                          $"stopped {indoorLocator.DriversStopped.Count}, destroyed {indoorLocator.DriversDestroyed.Count}, " +
                          $"error states {string.Join(",", indoorLocator.ErrorStates.Select(e => e.IsError))}");
        foreach (var report in indoorLocator.ModuleStatusReports)
        {
            var e = report.Event;
            Console.WriteLine($"  ModuleStatusEvent: module {e.ModuleId.ModuleAddress:X4} db {e.ModuleId.DbID} name {e.VehicleName} " +
                              $"driver {e.DriverName} status {e.Status} remote {e.RemoteAddress} AP {e.WifiAccessPointAddress} " +
                              $"icons {string.Join("/", e.MekmStatusIcons ?? new string[0])} position {report.Position}");
        }
        foreach (var icons in indoorLocator.StatusIcons)
        {
            Console.WriteLine($"  StatusIcons: module {icons.ModuleId.ModuleAddress:X4} db {icons.ModuleId.DbID} icons {string.Join("/", icons.Icons)}");
        }
        foreach (var position in dataProvider.Positions)
        {
            Console.WriteLine("  Position: " + position);
        }
        foreach (var position in easyReport.Positions)
        {
            Console.WriteLine("  Easy Report position: " + position);
        }
        foreach (var crash in easyReport.Crashes)
        {
            Console.WriteLine("  Easy Report crash: " + crash);
        }
        // Returns nonzero on timeout even though the summary was printed.
        return ok ? 0 : 1;
    }

    /// <summary>Prints the driver's events and sets the properties named with --set.</summary>
    private static void Prepare(ObreliaDriver driver)
    {
        // The parameters are joined with ", ", and a missing exception prints as empty text.
        driver.Error += (s, e) => Console.WriteLine($"Error: {e.ErrorLevel} {e.ErrorType} {string.Join(", ", e.Param)} {e.Exception?.Message}");
        driver.ModuleInfo += (s, e) => Console.WriteLine($"ModuleInfo: {e.CurrentAction} {e.ModuleAddress}");
        // One static handler serves all drivers, so each ConnectionReady from any driver counts
        // toward _connections.
        driver.ConnectionReady += OnConnectionReady;
        // Only access-point drivers have these events. The address printed is read at the moment
        // the event fires.
        if (driver is AbstractAccessPointDriver ap)
        {
            ap.AccessPointConnected += (s, e) => Console.WriteLine("AccessPointConnected " + ap.AccessPointAddress);
            ap.AccessPointDisconnected += (s, e) => Console.WriteLine("AccessPointDisconnected " + ap.AccessPointAddress);
            ap.AccessPointConnectError += (s, e) => Console.WriteLine("AccessPointConnectError " + e.Exception.Message);
        }
        // Settings are applied after the handlers are attached. A name the driver lacks makes Set
        // throw, and Prepare is not inside the try around Start.
        foreach (var setting in DriverSettings)
        {
            Set(driver, setting);
        }
    }

    /// <summary>One driver; ap3201 and parani one per access point address (comma-separated), as MEKM runs them.</summary>
    private static List<ObreliaDriver> CreateDrivers(string name, string address)
    {
        switch (name)
        {
            case "ap3201":
                // Each access point address gets its own driver with the name "Example " plus the
                // address, a new Guid and the shared --active flag.
                return address.Split(',').Select(a => (ObreliaDriver)new Ap3201Driver("Example " + a, Guid.NewGuid(), a, _active)).ToList();
            case "parani":
                // Needs --listen with at least as many endpoints as addresses; endpoint i is
                // paired with address i.
                var listen = _listen.Split(',');
                return address.Split(',').Select((a, i) => (ObreliaDriver)new ParaniDriver("Example " + a, Guid.NewGuid(), a,
                    IPEndPoint.Parse(listen[i]), _active)).ToList();
            default:
                return new List<ObreliaDriver> { CreateDriver(name, address) };
        }
    }

    private static ObreliaDriver CreateDriver(string name, string address)
    {
        if (name == "serial" || name == "ftdi")
        {
            // Printed before the driver is built, so the check is shown even if construction then
            // fails.
            Console.WriteLine($"IsFtdi {address}: {SerialFtdiDriver.IsFtdi(address).ToString().ToLower()}");
        }
        switch (name)
        {
            case "connserver":
                return new ConnServerDriver("Example", Guid.NewGuid(), IPEndPoint.Parse(address));
            case "btconnserver":
                return new OBRELIA.Obdario.NetManager.Driver.Bluetooth.BluetoothConnServerDriver("Example", Guid.NewGuid(), IPEndPoint.Parse(address));
            case "cellular":
                var cellular = new CellularDriver("Example", Guid.NewGuid(), IPEndPoint.Parse(address));
                cellular.ModulePositionsReceived += (s, e) => Console.WriteLine($"ModulePositionsReceived: module {e.ModuleAddress:X4} db {e.DbId}: " +
                                                                                string.Join(" | ", e.Positions.Select(p => p.ToMekmString())));
                return cellular;
            case "pollingip":
                return new PollingIpDriver("Example", Guid.NewGuid(), address.Split(','));
            case "easypoint":
                var colon = address.LastIndexOf(':');
                return new OBRELIA.Obdario.NetManager.Driver.Impl.EasyPointDriver("Example", Guid.NewGuid(), address.Substring(0, colon),
                    int.Parse(address.Substring(colon + 1)));
            case "serial":
                return new SerialDriver("Example", Guid.NewGuid(), address) { HybridTypeStrategy = Strategy() };
            case "ftdi":
                return new SerialFtdiDriver("Example", Guid.NewGuid(), address, _programCable) { HybridTypeStrategy = Strategy() };
            case "btstick":
                // Only the exact text "active" selects active mode; "passive" or anything else
                // gives false.
                return new BluetoothStickDriver("Example", Guid.NewGuid(), address == "active");
            default:
                throw new ArgumentException("unknown driver " + name);
        }
    }

    /// <summary>
    /// Called once per serial or ftdi driver, so each driver gets its own strategy instance.
    /// </summary>
    private static HybridTypeStrategy Strategy()
    {
        return _strategy == "smartlock" ? new SmartLockStrategy() : new GalnetorStrategy();
    }

    /// <summary>
    /// Runs once per ready connection. It prints the connection data, then runs the --call entries,
    /// the --firmware files and the --order file in that order. Each step has its own catch, so one
    /// failure does not skip the rest.
    /// </summary>
    private static void OnConnectionReady(object sender, ConnectionReadyEventArgs e)
    {
        try
        {
            Console.WriteLine($"ConnectionReady: module {e.ModuleAddress:X4} type {e.ModuleType} version {e.ModuleVersion} " +
                              $"db {e.DbId} update {e.UpdateNr} remote {e.RemoteAddress} bootloader {e.IsBootloaderActive} {e.DetectedBootloader}");
            Console.WriteLine($"  driver transponder {e.DriverTransponder} crash time {e.CrashLogTime} flashed {e.FlashedSuccessfully}");
            // The serial number is printed only while the bootloader is active.
            if (e.IsBootloaderActive)
            {
                Console.WriteLine($"  bootloader serial number {e.SmartLockSerialNumber}");
            }
            if (e.RemoteAddress is BluetoothAddress bluetooth)
            {
                Console.WriteLine($"  Bluetooth MAC {bluetooth.MacAddress} name {bluetooth.FriendlyName}");
            }
            var proxy = e.Proxy;
            // Attached to this connection's proxy, so the captured proxy is the one whose order
            // gets aborted.
            proxy.OrderProgress += (s, p) =>
            {
                Console.WriteLine($"Progress: {p.StepsCompleted}/{p.StepsTotal} {p.PercentDone}%");
                if (_abortAt >= 0 && p.PercentDone >= _abortAt)
                {
                    proxy.AbortOrder();
                }
            };
            proxy.Error += (s, err) => Console.WriteLine($"Proxy error: {err.ErrorType} {string.Join(", ", err.Param)}");
            foreach (var call in Calls)
            {
                try
                {
                    // Describe renders the returned object on a single line.
                    Console.WriteLine($"{call} = {Describe(Call(proxy, call))}");
                }
                catch (Exception ex)
                {
                    // Reflection wraps whatever the invoked method throws in
                    // TargetInvocationException. The inner exception is printed when present;
                    // otherwise the raw exception is.
                    var cause = (ex as System.Reflection.TargetInvocationException)?.InnerException ?? ex;
                    Console.WriteLine($"{call} failed: {cause.GetType().Name} {cause.Message}");
                }
            }
            foreach (var fw in Firmware)
            {
                try
                {
                    // The stream is disposed as soon as the LoadFirmware call returns or throws.
                    using (var stream = File.OpenRead(fw.Value))
                    {
                        // Kind X selects the public method LoadFirmwareX, which takes the stream.
                        // With no such method, GetMethod returns null, and the catch prints the
                        // resulting NullReferenceException.
                        typeof(ConnectionProxy).GetMethod("LoadFirmware" + fw.Key).Invoke(proxy, new object[] { stream });
                    }
                }
                catch (Exception ex)
                {
                    var cause = (ex as System.Reflection.TargetInvocationException)?.InnerException ?? ex;
                    Console.WriteLine($"LoadFirmware{fw.Key} {fw.Value} failed: {cause.GetType().Name} {cause.Message}");
                }
            }
            if (_orderFile != null)
            {
                try
                {
                    // The file goes in as one string. Reason may be null, in which case its name
                    // and message print empty.
                    var result = proxy.ExecuteOrder(File.ReadAllText(_orderFile));
                    Console.WriteLine($"Order success {result.Success} reason {result.Reason?.GetType().Name} {result.Reason?.Message}");
                    Console.WriteLine(result.DataXml);
                }
                catch (Exception ex)
                {
                    // Not unwrapped, because ExecuteOrder is called directly and not through
                    // reflection.
                    Console.WriteLine($"Order refused: {ex.GetType().Name} {ex.Message}");
                }
            }
        }
        finally
        {
            // Increment returns the new count, so exactly the Nth handler sets Done and later
            // handlers pass it by. With _connections at 0 or below, Done is never set and Main
            // waits the full timeout.
            if (Interlocked.Increment(ref _handled) == _connections)
            {
                Done.Set();
            }
        }
    }

    /// <summary>
    /// Invokes the public ConnectionProxy method whose name and parameter count match the call
    /// text, converting each argument to its parameter type.
    /// </summary>
    private static object Call(ConnectionProxy proxy, string call)
    {
        // Splits at the first ':' only, so arguments may contain ':' but not ','. "Name:5,abc"
        // calls a two-parameter Name with "5" and "abc".
        var parts = call.Split(new[] { ':' }, 2);
        // "Name" alone selects a parameterless overload, while "Name:" gives one empty argument.
        var args = parts.Length > 1 ? parts[1].Split(',') : new string[0];
        // The first match wins, so among overloads with equal counts but different types,
        // reflection order decides. With no match, First throws InvalidOperationException.
        var method = typeof(ConnectionProxy).GetMethods().First(m => m.Name == parts[0] && m.GetParameters().Length == args.Length);
        var values = method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray();
        return method.Invoke(proxy, values);
    }

    /// <summary>"Name=value": sets the driver's property or field of that name (TimeSpan as hh:mm:ss, a list comma-separated).</summary>
    private static void Set(ObreliaDriver driver, string setting)
    {
        var nameValue = setting.Split(new[] { '=' }, 2);
        // Single throws unless exactly one public member has that name, as with an overloaded
        // method.
        var member = driver.GetType().GetMember(nameValue[0]).Single();
        var property = member as System.Reflection.PropertyInfo;
        var field = member as System.Reflection.FieldInfo;
        // A member that is neither property nor field leaves field null, and reading FieldType
        // then throws.
        var type = property?.PropertyType ?? field.FieldType;
        // TimeSpan uses the invariant culture, so "00:01:30" is 90 seconds. A List<string> member
        // gets a new list of the comma-separated parts.
        var value = type == typeof(TimeSpan) ? TimeSpan.Parse(nameValue[1], CultureInfo.InvariantCulture)
            : type == typeof(List<string>) ? nameValue[1].Split(',').ToList() : Convert(nameValue[1], type);
        if (property != null)
        {
            property.SetValue(driver, value);
        }
        else
        {
            field.SetValue(driver, value);
        }
    }

    /// <summary>
    /// Converts text with the invariant culture, so "1.5" means one and a half whatever the
    /// machine's culture.
    /// </summary>
    private static object Convert(string text, Type type)
    {
        // For a nullable type, empty text means null and other text is converted to the underlying
        // type: for int?, "" gives null and "42" gives 42.
        var underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
        {
            return text.Length == 0 ? null : Convert(text, underlying);
        }
        return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Simple values print with ToString, and null prints as "null". Other objects print their
    /// public non-indexed properties one level deep, as "{ A = 1, B = x }".
    /// </summary>
    private static string Describe(object value)
    {
        if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || value is DateTime)
        {
            return value?.ToString() ?? "null";
        }
        // Indexers are excluded because GetValue without index arguments would throw for them.
        var properties = value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0);
        return "{ " + string.Join(", ", properties.Select(p => p.Name + " = " + p.GetValue(value))) + " }";
    }

    /// <summary>
    /// Answers the library's lookups from the --module, --person and --not-needed options, and
    /// collects reported positions for Main's summary.
    /// </summary>
    private sealed class DataProvider : INetManagerDataProvider
    {
        /// <summary>
        /// Filled by --module and keyed by the parsed hexadecimal address.
        /// </summary>
        public readonly Dictionary<uint, string> ModuleNames = new Dictionary<uint, string>();
        public readonly Dictionary<long, string> PersonNames = new Dictionary<long, string>();
        public readonly List<string> Positions = new List<string>();
        /// <summary>
        /// Gives one answer for every module; --not-needed sets it to false.
        /// </summary>
        public bool Needed = true;

        public string GetModuleName(uint moduleAddress, int dbId)
        {
            // Unknown addresses give null, and the database id is not used.
            return ModuleNames.TryGetValue(moduleAddress, out var name) ? name : null;
        }

        public bool IsModuleCurrentlyNeeded(uint moduleAddress, string gpsPosition, bool supportsGpsLog)
        {
            // Each query is printed, so the output shows how often and for which modules the
            // library asked.
            Console.WriteLine($"IsModuleCurrentlyNeeded: module {moduleAddress:X4} position {gpsPosition} GPS log {supportsGpsLog}: {Needed}");
            return Needed;
        }

        public IEnumerable<string> GetModuleStatusIcons(uint moduleAddress, int dbId)
        {
            // Known addresses get the single icon "known"; others get none.
            return ModuleNames.ContainsKey(moduleAddress) ? new[] { "known" } : new string[0];
        }

        public string GetPersonNameByTransponder(long transponderId)
        {
            return PersonNames.TryGetValue(transponderId, out var name) ? name : null;
        }

        public void ReportModulePosition(uint moduleAddress, int dbId, string positionText)
        {
            // Address 0x1A2B with database id 7 gives "1A2B db 7: " followed by the position text.
            Positions.Add($"{moduleAddress:X4} db {dbId}: {positionText}");
        }
    }
}
