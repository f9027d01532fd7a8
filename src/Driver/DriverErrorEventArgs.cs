using System;

namespace OBRELIA.Obdario.NetManager.Driver
{
    [Serializable]
    public class DriverErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Ordered by severity as declared, MESSAGE 0 up to FAILURE 3.
        /// </summary>
        public enum DriverErrorLevel : byte
        {
            MESSAGE,
            WARNING,
            ERROR,
            FAILURE
        }

        /// <summary>
        /// Members without a value take the previous one plus one, e.g. ConnectFailed 0x11,
        /// NotRegisteredToPanelSoftware 0x22, HybridDataCorrupted 0x30, HybridTypeNotSupported
        /// 0x38; inserting a member shifts every value after it.
        /// </summary>
        public enum DriverErrorType
        {
            Unknown = 0,
            BindingFailed = 0x10,
            ConnectFailed,
            SoftwareTimeout = 0x20,
            BufferOverflow,
            NotRegisteredToPanelSoftware,
            AccessPointConfigurationChanged = 0x24,
            Internal = 0x2F,
            HybridDataCorrupted,
            NoAccResponse,
            HybridEepromStructureWrongWithRelais,
            HybridEepromStructureWrongWithoutRelais,
            InsufficientHardwareCapabilities,
            Cs3Timeout,
            ConnectionLostDuringOrder,
            CellsOrderObsolete,
            HybridTypeNotSupported,
            ConnectionClosedBeforeGoodbyeAcc = 0x50
        }

        internal DriverErrorEventArgs(DriverErrorLevel errorLevel, DriverErrorType type, params object[] param)
        {
            ErrorLevel = errorLevel;
            ErrorType = type;
            Param = param;
            // An explicit null for the params array becomes an empty array, so Param is never
            // null.
            if (Param == null)
            {
                Param = new object[0];
            }
        }

        public DriverErrorLevel ErrorLevel { get; private set; }

        public DriverErrorType ErrorType { get; private set; }

        public object[] Param { get; private set; }

        public Exception Exception { get; internal set; }

        /// <summary>
        /// Texts with {0}, {1}, {2} are format strings the caller must fill. Types without a case,
        /// such as the two Hybrid EEPROM structure errors and ConnectionClosedBeforeGoodbyeAcc, get
        /// the generic text.
        /// </summary>
        public static string GetMessage(DriverErrorType type)
        {
            switch (type)
            {
                case DriverErrorType.Unknown:
                    return "Unbekannter Fehler";
                case DriverErrorType.BindingFailed:
                    return "Binden an Socket fehlgeschlagen";
                case DriverErrorType.ConnectFailed:
                    return "Verbindung fehlgeschlagen";
                case DriverErrorType.SoftwareTimeout:
                    return "Die Auftragsbearbeitung dauerte zu lange. Das Modul wurde vorzeitig freigegeben.";
                case DriverErrorType.BufferOverflow:
                    return "Pufferüberlauf";
                case DriverErrorType.NotRegisteredToPanelSoftware:
                    return "Treiber konnte nicht für Listener Software registriert werden";
                case DriverErrorType.AccessPointConfigurationChanged:
                    return "Konfiguration des Access Point wurde überschrieben. Läuft noch ein weiterer Treiber mit dem Access Point?";
                case DriverErrorType.Internal:
                    return "Interner Fehler: {0}";
                case DriverErrorType.HybridDataCorrupted:
                    return "Hybrid liefert korrupte Daten";
                case DriverErrorType.NoAccResponse:
                    return "ACC reagiert nicht";
                case DriverErrorType.Cs3Timeout:
                    return "CS-III reagiert nicht";
                case DriverErrorType.ConnectionLostDuringOrder:
                    return "Verbindung während einem Auftrag abgebrochen";
                case DriverErrorType.CellsOrderObsolete:
                    return "Update-Auftrag obsolet: Update #{0}, benötigt #{1}, in Modul #{2}.";
                case DriverErrorType.HybridTypeNotSupported:
                    return "Erkannter Hybrid-Typ {0} wird vom Treiber nicht unterstützt.";
                case DriverErrorType.InsufficientHardwareCapabilities:
                    return "Hardware unterstützt Funktion nicht: {0}";
            }
            return "Fehler ohne Beschreibung: {0}";
        }
    }
}
