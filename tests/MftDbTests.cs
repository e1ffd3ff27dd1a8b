/*
 * Tests MftDb without needing a database: context and wrapper creation from the connection string,
 * the error without one, masking of SQL credentials for display, control numbers handed out from
 * an already reserved range, and the text entities give for the log. NewMftDb builds an MftDb on a
 * fresh SPIBase by default, so tests share no product state through it.
 */
using System;
using System.Globalization;
using System.Threading;
using LandaRia;
using MftDbLib;
using SPIComConfigLib;
using Xunit;

namespace MftDb.Tests
{
    public class MftDbTests
    {
        /// <summary>
        /// A local default SQL Server instance with Windows authentication; the tests here only
        /// read this string.
        /// </summary>
        internal const string SqlConnectionString = "Data Source=.;Initial Catalog=MftTest;Integrated Security=True";

        internal static MftDbLib.MftDb NewMftDb(string ConnectionString = SqlConnectionString, SPIBase spi = null)
        {
            return new MftDbLib.MftDb(spi ?? new SPIBase("MftDbTests"), new SPIComConfig(), null, ConnectionString);
        }

        [Fact]
        public void CreatesContextAndWrapperFromTheConnectionString()
        {
            MftDbLib.MftDb db = NewMftDb();
            using (MftEntities context = db.CreateMftEntitiesContext())
            using (MFTEntitiesWrapper wrapper = db.CreateMftEntitiesWrapper())
            {
                Assert.Contains("Initial Catalog=MftTest", context.Database.Connection.ConnectionString);
                // NumActiveContexts is static, so it reads 1 only because no other test holds a
                // wrapper now; the assembly disables parallel tests.
                Assert.Equal(1, MFTEntitiesWrapper.NumActiveContexts);
                Assert.NotNull(wrapper.MFTEntities);
            }
            Assert.Equal(0, MFTEntitiesWrapper.NumActiveContexts);
        }

        [Fact]
        public void ContextWithoutConnectionStringThrows()
        {
            ApplicationException ex = Assert.Throws<ApplicationException>(() => NewMftDb("").CreateMftEntitiesContext());
            Assert.Equal("You cannot access the database before setting DBProviderConnectionString.", ex.Message);
        }

        [Fact]
        public void DisplayableConnectionStringHidesCredentials()
        {
            // Any order and either keyword form of user and password collapse into one "(SQL
            // credentials)" in place.
            Assert.Equal("Data Source=s;(SQL credentials);Initial Catalog=d", MftDbLib.MftDb.DisplayableConnectionString("Data Source=s;User ID=u;Password=p;Initial Catalog=d"));
            Assert.Equal("Server=s;(SQL credentials);Database=d", MftDbLib.MftDb.DisplayableConnectionString("Server=s;uid=u;pwd=p;Database=d"));
            Assert.Equal("Server=s;(SQL credentials);Database=d", MftDbLib.MftDb.DisplayableConnectionString("Server=s;Password=p;User ID=u;Database=d"));
            // A string without credentials comes back unchanged, and null gives "".
            Assert.Equal(SqlConnectionString, MftDbLib.MftDb.DisplayableConnectionString(SqlConnectionString));
            Assert.Equal("", MftDbLib.MftDb.DisplayableConnectionString(null));
        }

        [Fact]
        public void ControlNumIncrementHandsOutReservedNumbersWithoutDatabase()
        {
            MftDbLib.MftDb db = NewMftDb();
            long last = 101, end = 110;
            // 102 lies within the reserved range 101 to 110, so it is handed out and stored in
            // last.
            Assert.Equal(102, db.ControlNumIncrement("JobNumber", 10, false, ref last, ref end));
            Assert.Equal(102, last);

            // 124 carries check digit 4; the next base with a single-digit check is 13, giving 132.
            last = 124;
            end = 200;
            // end 200 keeps 132 inside the reserved range.
            Assert.Equal(132, db.ControlNumIncrement("JobNumber", 10, true, ref last, ref end));
        }

        [Fact]
        public void EntityLogTextRoundsAndCuts()
        {
            // Invariant culture makes the decimal separator '.', as "0.50" needs.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Contains("MaxDiskBusy=0.50", new Volume { MaxDiskBusy = 0.5f }.ToString());
            string history = new HistoryDatabase { DBReg1 = "secret1", DBReg2 = null }.ToString();
            // DBReg1 appears only as its first two characters.
            Assert.Contains("DBReg1=se,", history);
            // A null value is written as an empty value.
            Assert.Contains("DBReg2=" + Environment.NewLine, history);
        }
    }
}
