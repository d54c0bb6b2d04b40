/*
 * Integration tests that run MySqlDac against a live MySQL database, covering each execute method,
 * parameter type checks and transactions. xUnit creates a new instance per test, so the
 * constructor's Db.Reset call runs before each test and the dac field is never shared. The
 * expectations assume customers Alice, Bob and Carol with Ids 1 to 3.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Elvavo.RxEntityFramework.DbDac;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class DacTests
    {
        readonly MySqlDac dac = new MySqlDac { ConnectionString = Db.ConnectionString };

        public DacTests() { Db.Reset(); }

        [Fact]
        public async Task Commands_with_parameters_run_through_each_execute()
        {
            dac.CommandText = "SELECT Id FROM Customer WHERE Name = @name";
            dac.AddParameter("@name", "Bob");
            Assert.Equal(2, Convert.ToInt32(dac.ExecuteScalar()));

            dac.CommandText = "INSERT INTO Missing VALUES (@name)";
            dac.AddParameter("@name", "Bob");
            // A failing command surfaces as a plain Exception (Assert.Throws matches the exact
            // type). The DAC stays usable, and the same parameter name can be added again next.
            Assert.Throws<Exception>(() => dac.ExecuteNonQuery());
            dac.CommandText = "SELECT Id FROM Customer WHERE Name = @name";
            dac.AddParameter("@name", "Bob");
            Assert.Equal(2, Convert.ToInt32(dac.ExecuteScalar()));

            dac.CommandText = "UPDATE Customer SET Level = @level WHERE Level < @max";
            dac.AddParameter(new MySqlParameter("@level", 5));
            dac.AttachParameters(new IDbDataParameter[] { new MySqlParameter("@max", 3) });
            // Two customers have Level below 3, so two rows change. Both end at 5, as the later
            // read shows (5, 5, 3).
            Assert.Equal(2, dac.ExecuteNonQuery());

            dac.CommandText = "DELETE FROM Orders WHERE Amount > 20";
            Assert.Equal(2, await dac.ExecuteNonQueryAsync());
            dac.CommandText = "SELECT COUNT(*) FROM Orders";
            Assert.Equal(1, Convert.ToInt32(await dac.ExecuteScalarAsync()));

            DataSet fired = null;
            dac.OnExecuteDataset += (s, ds) => fired = ds;
            // A batch of two SELECTs fills two tables, and the event receives the same DataSet
            // that is returned.
            dac.CommandText = "SELECT Name, Level FROM Customer ORDER BY Id; SELECT 1";
            var set = await dac.ExecuteDataset();
            Assert.Same(set, fired);
            Assert.Equal(2, set.Tables.Count);
            dac.CommandText = "SELECT Level FROM Customer WHERE Level > @min ORDER BY Id";
            dac.AddParameter("@min", 0);
            var table = await dac.ExecuteDataTable();
            Assert.Equal(new object[] { 5, 5, 3 }, table.Rows.Cast<DataRow>().Select(r => r["Level"]));

            dac.CommandText = "SELECT * FROM Customer WHERE Id > @min ORDER BY Id";
            dac.AddParameter("@min", 0);
            var models = await dac.ExecuteModels<Customer>();
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, models.Select(x => x.Name));
            // ExecuteModels attaches a Customer snapshot to each row.
            Assert.IsType<Customer>(models[0].__objectStateEntry);
        }

        [Fact]
        public async Task Reader_read_without_an_entity_db_service()
        {
            dac.CommandText = "SELECT * FROM Customer WHERE Level > @min ORDER BY Id";
            dac.AddParameter("@min", 1);
            var list = await dac.ExecuteReaderEntityModels(new Elvavo.RxControls.Data.Entity.EntityService<Customer>());
            Assert.Equal(new[] { "Bob", "Carol" }, list.Select(x => x.Name));

            // CommandText from the read remains. With @min = 2 the scalar is the Id of the first
            // row with Level above 2, which is Carol's 3. Adding @min again works only because the
            // read left no parameters behind.
            dac.AddParameter("@min", 2);
            Assert.Equal(3, Convert.ToInt32(dac.ExecuteScalar()));
        }

        [Fact]
        public void AttachParameters_refuses_parameters_of_another_provider()
        {
            var ex = Assert.Throws<ArgumentException>(() => dac.AttachParameters(new IDbDataParameter[] { new MySqlParameter("@a", 1), new SqlParameter("@b", 2) }));
            // The message names the provider's own parameter type.
            Assert.Equal("All parameters must be of type MySqlParameter.", ex.Message);
        }

        [Fact]
        public void Transactions_commit_and_roll_back()
        {
            dac.BeginTran();
            Assert.True(dac.IsBeginTran());
            dac.CommandText = "DELETE FROM Customer WHERE Id = 1";
            dac.ExecuteNonQuery();
            // Rolling back keeps Alice's row; the Commit below makes Bob's deletion stick, leaving
            // Alice and Carol.
            dac.RollBack();
            Assert.False(dac.IsBeginTran());

            dac.BeginTran();
            // A connection test is expected to succeed while a transaction is open.
            Assert.True(dac.ConnectionTest());
            dac.CommandText = "DELETE FROM Customer WHERE Id = 2";
            dac.ExecuteNonQuery();
            dac.Commit();
            Assert.False(dac.IsBeginTran());

            Assert.Equal("Alice,Carol", Db.Scalar("SELECT GROUP_CONCAT(Name ORDER BY Id) FROM Customer"));
            Assert.True(new MySqlDac { ConnectionString = Db.ConnectionString }.ConnectionTest());
            // Changing the credentials in the connection string makes ConnectionTest throw instead
            // of returning false.
            Assert.Throws<Exception>(() => new MySqlDac { ConnectionString = Db.ConnectionString.Replace("rxef_pw", "wrong") }.ConnectionTest());
        }
    }
}
