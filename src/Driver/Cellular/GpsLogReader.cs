/*
 * Reads a module's stored GPS position log over an open connection and publishes the positions in
 * batches through ModulePositionsReceived. ReadGpsLog widens the stream read timeout and sends the
 * log query, then walks the log block by block. Each block starts with a status line and is read
 * position by position until the connection returns null, after which the block is acknowledged. A
 * static per-module map holds the raw GPRMC text of the last position read. When a dump breaks off
 * mid-block, the next call resumes from that point instead of starting over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using log4net;

using OBRELIA.Obdario.CrashRemote;
using OBRELIA.Obdario.Hybrid;
using OBRELIA.Obdario.IndoorLocator.Events;

namespace OBRELIA.Obdario.NetManager.Driver.Cellular
{
    class GpsLogReader
    {

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<ModulePositionsReceivedEventArgs> ModulePositionsReceived;

        /// <summary>
        /// Shared by every reader instance. An entry exists only between reading a position and
        /// acknowledging its block, so a present entry means the previous dump for that module did
        /// not finish.
        /// </summary>
        private static readonly Dictionary<ModuleIdentification, string> GprmcValuesBeforeFail = new Dictionary<ModuleIdentification, string>();


        public void ReadGpsLog(IoControllerConnection connection, ModuleIdentification moduleId)
        {
            Log.Info("ReadGpsLog");
            Log.Warn("Debug Mode: Setting timeout to 60 seconds");

            // The saved value is put back in the finally block whether the dump succeeds or
            // throws, so callers keep their own timeout afterwards.
            int readTimeout = connection.Stream.ReadTimeout;

            connection.Stream.ReadTimeout = 60 * 1000;

            try
            {
                SendLogQuery(connection, moduleId);
                ProcessAllBlocks(connection, moduleId);
            }
            finally
            {
                connection.Stream.ReadTimeout = readTimeout;
            }
        }

        private static void SendLogQuery(IoControllerConnection connection, ModuleIdentification moduleId)
        {
            if (GprmcValuesBeforeFail.ContainsKey(moduleId))
            {
                string gprmcBefore = GprmcValuesBeforeFail[moduleId];
                Log.Info("Try to continue from last GPS position " + gprmcBefore);
                // The stored raw sentence of the last delivered position is sent back, so the dump
                // continues after it rather than repeating the whole log.
                connection.V6GpsGetLogContinue(gprmcBefore);
            }
            else
            {
                // Fresh dump, used when no resume point is stored for this module.
                connection.V6GpsGetLog(0, 0);
            }
        }

        private void ProcessAllBlocks(IoControllerConnection connection, ModuleIdentification moduleId)
        {
            while (true)
            {
                var statusLine = connection.V6GpsReadLogStatusLine();
                // A status line that reports zero entries marks the end of the dump. Any other
                // count means another block follows.
                if (statusLine.LogEntriesInBlock == 0)
                {
                    Log.Info("End of position dump reached.");
                    break;
                }

                ProcessBlock(connection, moduleId);
            }
        }

        private void ProcessBlock(IoControllerConnection connection, ModuleIdentification moduleId)
        {
            List<GprmcData> receivedPositions = new List<GprmcData>();
            try
            {
                while (true)
                {
                    IGprmcData pos;

                    try
                    {
                        // A line that fails to parse is logged and skipped, and the loop goes on
                        // with the next line. The resume point stays at the last good position.
                        pos = connection.V6GpsReadNextPosition();
                    }
                    catch (ModuleErrorException)
                    {
                        Log.Warn("Could not parse position, skipping this line");
                        continue;
                    }

                    if (pos == null)
                    {
                        Log.Info("End of block reached.");
                        break;
                    }

                    receivedPositions.Add(GprmcData.FromMekmCommon(pos));

                    // Updated after every position, so a failure later in the block resumes just
                    // after the last position already collected.
                    GprmcValuesBeforeFail[moduleId] = pos.RawGprmcString;
                }
            }
            finally
            {
                // Runs in finally, so positions already read are still published when a read
                // throws. They are sent once per block, and an empty batch raises no event.
                if (receivedPositions.Count > 0)
                {
                    var handler = ModulePositionsReceived;
                    if (handler != null)
                    {
                        handler(this, new ModulePositionsReceivedEventArgs
                        {
                            DbId = moduleId.DbID,
                            ModuleAddress = moduleId.ModuleAddress,
                            Positions = receivedPositions
                        });
                    }
                }
            }

            // remove at EOM only, i.e. when we were able to request the next block
            connection.V6GpsLogAck();
            GprmcValuesBeforeFail.Remove(moduleId);
        }
    }
}
