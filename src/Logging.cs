/*
 * Sets up log4net at runtime. Configure replaces the root appenders with a rolling main log, two
 * filtered CSV side logs named after the same target path, and a telnet stream.
 * ConfigureTelnetOnly installs just a console and a telnet appender. Both then mark the repository
 * configured and call SetLevel with ALL, which changes only the two hybrid-protocol loggers. Every
 * appender except the console writes the same semicolon-separated line with the Driver and Module
 * context properties.
 */
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.NetManager.Driver;
using OBRELIA.Obdario.NetManager.Driver.Cellular;
using OBRELIA.Obdario.NetManager.Orders.OrderParts;

namespace OBRELIA.Obdario.NetManager
{
    public static class Logging
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Read when Configure or ConfigureTelnetOnly builds the telnet appender, so a change takes
        /// effect only if set before that call.
        /// </summary>
        public static int TelnetPort = 12345;

        /// <summary>
        /// Each appender is added in its own try block, so one that fails to open (for example, an
        /// unwritable path or a busy telnet port) is silently left out while the others are still
        /// installed.
        /// </summary>
        public static void Configure(string targetPath)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var root = hierarchy.Root;
            // Clearing the root first makes repeated calls replace the appenders instead of
            // stacking duplicates.
            root.RemoveAllAppenders();

            // PROD Appender
            try
            {
                root.AddAppender(GetFileAppender(targetPath));
            }
            catch
            {
                // ignore failing logger
            }

            // Indoor-Locator Appender
            try
            {
                root.AddAppender(GetIndoorLocatorFileAppender(targetPath));
            }
            catch
            {
                // ignore failing logger
            }

            // v6-gps Appender
            try
            {
                root.AddAppender(GetV6GpsFileAppender(targetPath));
            }
            catch
            {
                // ignore failing logger
            }

            // Telnet Appender
            try
            {
                root.AddAppender(GetTelnetAppender(TelnetPort));
            }
            catch
            {
                // ignore failing logger
            }

            root.Repository.Configured = true;
            SetLevel(ObreliaDebugLevel.ALL);

            Log.WarnFormat("Logging configured, targetPath: {0}",targetPath);
        }

        /// <summary>
        /// Unlike Configure, this has no try blocks, so an appender failure propagates to the
        /// caller and skips the remaining steps.
        /// </summary>
        public static void ConfigureTelnetOnly()
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            var root = hierarchy.Root;
            root.RemoveAllAppenders();

            // Console Appender
            root.AddAppender(GetConsoleAppender());

            // Telnet Appender
            root.AddAppender(GetTelnetAppender(TelnetPort));

            root.Repository.Configured = true;
            SetLevel(ObreliaDebugLevel.ALL);
        }

        /// <summary>
        /// Only the ReadHybridLog and HybridConnection loggers get an explicit level; every other
        /// logger keeps inheriting from root. ALL maps to Debug and WARN to Warn; NORMAL, like any
        /// other value, maps to Info.
        /// </summary>
        public static void SetLevel(ObreliaDebugLevel level)
        {
            Level loggingLevel;
            switch (level)
            {
                case ObreliaDebugLevel.ALL:
                    loggingLevel = Level.Debug;
                    break;
                case ObreliaDebugLevel.WARN:
                    loggingLevel = Level.Warn;
                    break;
                default:
                    loggingLevel = Level.Info;
                    break;
            }
            SetLoggerLevel(typeof(ReadHybridLog), loggingLevel);
            SetLoggerLevel(typeof(HybridConnection), loggingLevel);
        }

        private static IAppender GetFileAppender(string targetPath)
        {
            // Rolls by size at 10MB, keeping up to 50 backups beside the active file, so about 51
            // files and 510MB at most. Every event is flushed immediately.
            var rollingFileAppender = new RollingFileAppender
            {
                Name = "FileAppender",
                File = targetPath,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 50,
                MaximumFileSize = "10MB",
                StaticLogFileName = true,
                ImmediateFlush = true,
                Layout = new PatternLayout("%d;%-5level;%-2t;%c{1};%property{Driver};%property{Module};%message%newline")
            };

            // LoggerMatchFilter matches logger names by prefix. With AcceptOnMatch false, events
            // from the GPS loggers are denied here, and all other events pass through as neutral
            // and are written.
            rollingFileAppender.AddFilter(new log4net.Filter.LoggerMatchFilter
            {
                LoggerToMatch = "OBRELIA.Gps",
                AcceptOnMatch = false
            });
            

            rollingFileAppender.ActivateOptions();
            return rollingFileAppender;
        }

        private static IAppender GetIndoorLocatorFileAppender(string targetPath)
        {
            // The side log goes to the target path with .indoorlocator.csv appended. It keeps 10
            // backups and buffers writes instead of flushing each event.
            var rollingFileAppender = new RollingFileAppender
            {
                Name = "IndoorLocatorFileAppender",
                File = $"{targetPath}.indoorlocator.csv",
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,
                MaximumFileSize = "10MB",
                StaticLogFileName = true,
                ImmediateFlush = false,
                Layout = new PatternLayout("%d;%-5level;%-2t;%c{1};%property{Driver};%property{Module};%message%newline")
            };

            // Filters are checked in order, and the first decisive one wins. This accept filter
            // lets indoor-locator loggers through, and the DenyAll that follows drops everything
            // else. Adding DenyAll before it would block all events.
            rollingFileAppender.AddFilter(new log4net.Filter.LoggerMatchFilter
            {
                LoggerToMatch = "OBRELIA.Obdario.IndoorLocator"
            });
            rollingFileAppender.AddFilter(new log4net.Filter.DenyAllFilter());

            rollingFileAppender.ActivateOptions();
            return rollingFileAppender;
        }

        private static IAppender GetV6GpsFileAppender(string targetPath)
        {
            var rollingFileAppender = new RollingFileAppender
            {
                Name = "V6GpsFileAppender",
                File = $"{targetPath}.v6gps.csv",
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,
                MaximumFileSize = "10MB",
                StaticLogFileName = true,
                ImmediateFlush = false,
                Layout = new PatternLayout("%d;%-5level;%-2t;%c{1};%property{Driver};%property{Module};%message%newline")
            };

            // Three prefix matches are accepted: the CellularDriver and GpsLogReader loggers,
            // found by their type's full name, and the GPS prefix the main log excludes. The final
            // DenyAll drops all other events.
            rollingFileAppender.AddFilter(new log4net.Filter.LoggerMatchFilter
            {
                LoggerToMatch = typeof(CellularDriver).FullName
            });

            rollingFileAppender.AddFilter(new log4net.Filter.LoggerMatchFilter
            {
                LoggerToMatch = typeof(GpsLogReader).FullName
            });

            rollingFileAppender.AddFilter(new log4net.Filter.LoggerMatchFilter
            {
                LoggerToMatch = "OBRELIA.Gps"
            });

            rollingFileAppender.AddFilter(new log4net.Filter.DenyAllFilter());

            rollingFileAppender.ActivateOptions();
            return rollingFileAppender;
        }

        private static IAppender GetTelnetAppender(int telnetPort)
        {
            var appender = new TelnetAppender
            {
                Name = "TelnetAppender",
                Port = telnetPort,
                Layout = new PatternLayout("%d;%-5level;%-2t;%c{1};%property{Driver};%property{Module};%message%newline")
            };

            appender.ActivateOptions();
            return appender;
        }

        private static IAppender GetConsoleAppender()
        {
            // The Warn threshold keeps the console to warnings and above, even though SetLevel
            // lowers the hybrid loggers to Debug.
            var appender = new ConsoleAppender
            {
                Name = "ConsoleAppender",
                Layout = new PatternLayout("%d{mm:ss,fff} %-5level %-2t %c{1} %property{Driver}/%property{Module}: %message%newline"),
                Threshold = Level.Warn
            };
            appender.ActivateOptions();
            return appender;
        }

        // Define some more or less arbitrary logging levels
        // Do *not* ever change the definition of this enumeration, as a Production machine might restart with the new version and the old value in its settings, which will cause the log levels to change
        public enum ObreliaDebugLevel
        {
            ALL,        // Show everything
            NORMAL,     // Show normal logging events
            WARN        // Show warnings only
        }

        /// <summary>
        /// The log4net hierarchy names a logger by the type's full name, and the cast to the
        /// hierarchy Logger is what exposes a settable Level.
        /// </summary>
        private static void SetLoggerLevel(System.Type type, Level level)
        {
            var logger = (Logger) log4net.LogManager.GetLogger(type).Logger;
            logger.Level = level;
        }
    }
}
