/*
 * Checks that deleting the table marks for Goods removes only the Goods rows and returns how many
 * it removed. Two Goods marks and one mark for table value 2 are inserted on a new database. The
 * delete must return 2, and the single row left must belong to the other table.
 */
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Models;
using Xunit;

namespace VELVARIA.Tests
{
    [Collection("db")]
    public class TableMarksTests
    {
        [Fact]
        public void DeleteTableMarksByTableRemovesOnlyThatTablesMarks()
        {
            TestDb.Create();
            using (var connection = DBConnect.GetConnection())
            {
                connection.Insert(new TableMarks { TableID = Tables.Goods, ID_Long = 1 });
                connection.Insert(new TableMarks { TableID = Tables.Goods, ID_Long = 2 });
                // This row must survive the delete, because it is the mark for a different table.
                connection.Insert(new TableMarks { TableID = (Tables)2, ID_Long = 3 });
            }

            var deleted = new TableMarksEngine(null).DeleteTableMarksByTable(Tables.Goods);

            Assert.Equal(2, deleted);
            using (var connection = DBConnect.GetConnection())
            {
                Assert.Equal((Tables)2, Assert.Single(connection.Table<TableMarks>().ToList()).TableID);
            }
        }
    }
}
