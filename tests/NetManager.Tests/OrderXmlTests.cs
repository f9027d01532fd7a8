using System;
using System.IO;
using MekmDataSetDa;
using Xunit;

namespace NetManager.Tests
{
    public class OrderXmlTests
    {
        private const string OrderXml =
            "<DataSetDa><DaOrders><OrderID>7</OrderID><OrderType>1048576</OrderType><OrderDone>0</OrderDone><CSIII>true</CSIII></DaOrders>" +
            "<DaState><HybridID>4660</HybridID><DatabaseID>17</DatabaseID></DaState>" +
            "<DaCells><CellNr>3</CellNr><CellValue>1234567890123</CellValue><CellDate>2030-12-31T00:00:00</CellDate></DaCells>" +
            "<DaReadLog><LastLogEntryPosition>12</LastLogEntryPosition></DaReadLog></DataSetDa>";

        [Fact]
        public void OrderXmlReadsIntoTypedRowsAndComesBack()
        {
            var dataSet = new DataSetDa();
            dataSet.ReadXml(new StringReader(OrderXml));

            Assert.Equal(1048576, dataSet.DaOrders[0].OrderType);
            Assert.True(dataSet.DaOrders[0].CSIII);
            Assert.Equal(4660u, (uint)dataSet.DaState[0].HybridID);
            Assert.True(dataSet.DaCells[0].IsCellByteNull());
            Assert.Equal(new DateTime(2030, 12, 31), dataSet.DaCells[0].CellDate);
            Assert.True(dataSet.DaReadLog[0].IsLastLogEntryTimeNull());

            var again = new DataSetDa();
            again.ReadXml(new StringReader(dataSet.GetXml()));
            Assert.Equal(1234567890123, again.DaCells[0].CellValue);
            Assert.Equal(12, again.DaReadLog[0].LastLogEntryPosition);
        }
    }
}
