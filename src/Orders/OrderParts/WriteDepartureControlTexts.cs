/*
 * Sends departure control question texts to the module over the connection's ACC text commands.
 * The constructor builds the text collection, so both the step count and the data sent are fixed
 * at construction from the update row's language mask and the departure control table. Execute
 * sends a start command with the collection's CRC, then each text, then an end command, counting
 * one step for each.
 */
using OBRELIA.Obdario.Hybrid;
using MekmDataSetDa;

namespace OBRELIA.Obdario.NetManager.Orders.OrderParts
{
    /// <summary>
    /// Writes departure control texts
    /// </summary>
    internal class WriteDepartureControlTexts : OrderPart
    {
        private readonly DataSetDa.DaUpdateRow _daUpdateRow;
        private readonly DataSetDa.DaDepartureControlDataTable _daDepartureControlDataTable;
        private readonly AkTextCollection _textCollection;
        /// <summary>
        /// Commands sent so far; the order's progress sum reads this through GetStepProgress while
        /// the part is still queued.
        /// </summary>
        private int _stepProgress;

        public WriteDepartureControlTexts(DataSetDa.DaUpdateRow daUpdateRow, DataSetDa.DaDepartureControlDataTable daDepartureControlDataTable) : base(Mekm.OrderTypes.DepartureControl)
        {
            _daUpdateRow = daUpdateRow;
            _daDepartureControlDataTable = daDepartureControlDataTable;
            _textCollection = PrepareTextCollection();
        }

        public override void Execute()
        {
            var textCollectionCrc = _textCollection.CalculateCrc();
            var numLanguages = (byte)_textCollection.Languages.Count;
            var maxDepartTextId = (byte)_daDepartureControlDataTable.Count;

            // The table's row count is sent as the highest text id.
            Connection.AccAkTextStartReceive(textCollectionCrc, numLanguages, maxDepartTextId, _daUpdateRow.DepartureControlCount);
            _stepProgress++;
            for (var langIdx = 0; langIdx < _textCollection.Languages.Count; langIdx++)
            {
                var language = _textCollection.Languages[langIdx];
                for (var textIdx = 0; textIdx < language.AkTextData.Count; textIdx++)
                {
                    var textData = language.AkTextData[textIdx];
                    // Language and text indices are 1-based positions in the collection; with mask
                    // 0b0101 the second language sent is index 2 even though its texts come from
                    // the Text3 columns.
                    Connection.AccAkTextData((byte)(langIdx + 1), (byte)(textIdx + 1), textData);
                    _stepProgress++;
                }
            }

            Connection.AccAkTextEndReceive();
            _stepProgress++;
        }

        /// <summary>
        /// Each set bit among the lowest four bits of Languages adds one language, with one entry
        /// per table row taken from that language's Text, Positiv and Negativ columns.
        /// </summary>
        private AkTextCollection PrepareTextCollection()
        {
            var result = new AkTextCollection();

            for (byte langMaskIdx = 0; langMaskIdx < 4; langMaskIdx++)
            {
                if ((_daUpdateRow.Languages & (1 << langMaskIdx)) > 0)
                {
                    var language = new AkLanguage();

                    for (byte textIdx = 0; textIdx < _daDepartureControlDataTable.Count; textIdx++)
                    {
                        var row = _daDepartureControlDataTable[textIdx];
                        var questionText = langMaskIdx switch
                        {
                            0 => row.Text1,
                            1 => row.Text2,
                            2 => row.Text3,
                            3 => row.Text4,
                            _ => null
                        };
                        var yesText = langMaskIdx switch
                        {
                            0 => row.Positiv1,
                            1 => row.Positiv2,
                            2 => row.Positiv3,
                            3 => row.Positiv4,
                            _ => null
                        };
                        var noText = langMaskIdx switch
                        {
                            0 => row.Negativ1,
                            1 => row.Negativ2,
                            2 => row.Negativ3,
                            3 => row.Negativ4,
                            _ => null
                        };        
                        byte resultModeMask = 0;
                        if (row.Vital)
                        {
                            // Bit 0x01 of ResultMode marks a vital question; no other bits are
                            // set.
                            resultModeMask |= 0x01;
                        }

                        language.AkTextData.Add(new AkTextData
                        {
                            MekmTextId = row.TextNr,
                            QuestionText = questionText,
                            NoText = noText,
                            YesText = yesText,
                            ButtonMode = row.ButtonOrder,
                            ResultMode = resultModeMask
                        });
                    }

                    result.Languages.Add(language);
                }
            }

            return result;
        }

        public override int GetStepProgress()
        {
            return _stepProgress;
        }

        public override int GetStepCount()
        {
            // One start and one end command plus one data command per language and row; e.g. 2
            // languages and 3 rows give 2 + 6 = 8, matching the increments in Execute.
            return 2 + _textCollection.Languages.Count * _daDepartureControlDataTable.Count;
        }
    }
}
