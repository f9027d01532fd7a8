// Stand-in for the MEKM host API (MekmApi.Common, MekmApi.Mekm.Api.Services, MekmApi.EasyReport.Api.Services):
// the service locator the library resolves the host's services from, the service interfaces, and plain host
// services that keep what they are told and answer from it.
using System;
using System.Collections.Generic;

namespace MekmApi.Common
{
    /// <summary>
    /// The host's service locator: the host registers its service instances, the library resolves them.
    /// </summary>
    public static class IocUtil
    {
        private static readonly object Sync = new object();
        private static readonly List<KeyValuePair<Type, object>> Registrations = new List<KeyValuePair<Type, object>>();

        /// <summary>Registers <paramref name="instance"/> as the service for <typeparamref name="T"/>; replaces an earlier one.</summary>
        public static void Register<T>(T instance)
        {
            lock (Sync)
            {
                Registrations.RemoveAll(r => r.Key == typeof(T));
                Registrations.Add(new KeyValuePair<Type, object>(typeof(T), instance));
            }
        }

        /// <summary>
        /// The instance registered for <typeparamref name="T"/>, else the last registered instance that is a
        /// <typeparamref name="T"/>, else default (null): nothing registered means the host offers no such service.
        /// </summary>
        public static T Resolve<T>()
        {
            lock (Sync)
            {
                foreach (var registration in Registrations)
                {
                    if (registration.Key == typeof(T))
                        return (T) registration.Value;
                }

                for (int i = Registrations.Count - 1; i >= 0; i--)
                {
                    if (Registrations[i].Value is T instance)
                        return instance;
                }

                return default(T);
            }
        }
    }
}

namespace MekmApi.Mekm.Api.Services
{
    /// <summary>A module as MEKM knows it.</summary>
    public class MekmModule
    {
        public int Id { get; set; }

        public int DbId { get; set; }

        public int HardwareAddress { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return $"{Name} (id {Id}, db {DbId}, address {HardwareAddress:X4})";
        }
    }

    public interface IMekmModuleService
    {
        /// <summary>The module with this hardware address in database <paramref name="dbId"/>, or null.</summary>
        MekmModule GetModuleByHardwareAddress(int dbId, int hardwareAddress);
    }

    /// <summary>The host's module list: the modules added here are the ones MEKM knows.</summary>
    public class MekmModuleService : IMekmModuleService
    {
        private readonly List<MekmModule> _modules = new List<MekmModule>();

        /// <summary>Adds a module; one with the same db id and hardware address is replaced.</summary>
        public MekmModule AddModule(int id, int dbId, int hardwareAddress, string name)
        {
            var module = new MekmModule { Id = id, DbId = dbId, HardwareAddress = hardwareAddress, Name = name };
            lock (_modules)
            {
                _modules.RemoveAll(m => m.DbId == dbId && m.HardwareAddress == hardwareAddress);
                _modules.Add(module);
            }
            return module;
        }

        public IReadOnlyList<MekmModule> Modules
        {
            get
            {
                lock (_modules)
                {
                    return _modules.ToArray();
                }
            }
        }

        public MekmModule GetModuleByHardwareAddress(int dbId, int hardwareAddress)
        {
            lock (_modules)
            {
                return _modules.Find(m => m.DbId == dbId && m.HardwareAddress == hardwareAddress);
            }
        }
    }
}

namespace MekmApi.EasyReport.Api.Services
{
    public interface IEasyReportService
    {
        void ReportCrash(int moduleId, DateTime crashTime, int crashLogPos, bool isCrashActive, string driverName,
            string moduleName, string remoteHostName);

        void UpdatePosition(int moduleId, string position);
    }

    /// <summary>A crash as reported to Easy Report.</summary>
    public class EasyReportCrash
    {
        public int ModuleId { get; set; }

        public DateTime CrashTime { get; set; }

        public int CrashLogPos { get; set; }

        public bool IsCrashActive { get; set; }

        public string DriverName { get; set; }

        public string ModuleName { get; set; }

        public string RemoteHostName { get; set; }

        public override string ToString()
        {
            return $"crash of module {ModuleId} ({ModuleName}) at {CrashTime:u}, log pos {CrashLogPos}, " +
                   $"{(IsCrashActive ? "active" : "passive")}, driver {DriverName ?? "-"}, host {RemoteHostName ?? "-"}";
        }
    }

    /// <summary>A position as reported to Easy Report.</summary>
    public class EasyReportPosition
    {
        public int ModuleId { get; set; }

        public string Position { get; set; }

        public override string ToString()
        {
            return $"position of module {ModuleId}: {Position ?? "(none)"}";
        }
    }

    /// <summary>The host's Easy Report: keeps every crash and position reported to it.</summary>
    public class EasyReportService : IEasyReportService
    {
        private readonly object _sync = new object();
        private readonly List<EasyReportCrash> _crashes = new List<EasyReportCrash>();
        private readonly List<EasyReportPosition> _positions = new List<EasyReportPosition>();

        public IReadOnlyList<EasyReportCrash> Crashes
        {
            get
            {
                lock (_sync)
                {
                    return _crashes.ToArray();
                }
            }
        }

        public IReadOnlyList<EasyReportPosition> Positions
        {
            get
            {
                lock (_sync)
                {
                    return _positions.ToArray();
                }
            }
        }

        public void ReportCrash(int moduleId, DateTime crashTime, int crashLogPos, bool isCrashActive, string driverName,
            string moduleName, string remoteHostName)
        {
            var crash = new EasyReportCrash
            {
                ModuleId = moduleId,
                CrashTime = crashTime,
                CrashLogPos = crashLogPos,
                IsCrashActive = isCrashActive,
                DriverName = driverName,
                ModuleName = moduleName,
                RemoteHostName = remoteHostName
            };
            lock (_sync)
            {
                _crashes.Add(crash);
            }
        }

        public void UpdatePosition(int moduleId, string position)
        {
            lock (_sync)
            {
                _positions.Add(new EasyReportPosition { ModuleId = moduleId, Position = position });
            }
        }
    }
}
