using System;
using LandaRia;
using MftDbLib;
using SPIComConfigLib;
using Xunit;

namespace MftDb.Tests
{
    public class MftDbTests
    {
        internal const string SqlConnectionString = "Data Source=.;Initial Catalog=MftTest;Integrated Security=True";

        internal static MftDbLib.MftDb NewMftDb(string ConnectionString = SqlConnectionString)
        {
            return new MftDbLib.MftDb(new SPIBase("MftDbTests"), new SPIComConfig(), null, ConnectionString);
        }

        [Fact]
        public void CreatesContextAndWrapperFromTheConnectionString()
        {
            MftDbLib.MftDb db = NewMftDb();
            using (MftEntities context = db.CreateMftEntitiesContext())
            using (MFTEntitiesWrapper wrapper = db.CreateMftEntitiesWrapper())
            {
                Assert.Contains("Initial Catalog=MftTest", context.Database.Connection.ConnectionString);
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
    }
}
