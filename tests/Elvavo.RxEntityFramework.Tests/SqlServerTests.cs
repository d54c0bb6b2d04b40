/*
 * Builds entity repositories over SqlDac and compares the T-SQL text that EntityDbService produces
 * for reads, inserts, updates and deletes, plus one MySql insert for contrast. Attributes on
 * Account change the table source and which columns each statement writes. The last two tests aim
 * SqlDac at an unreachable server through cs. They check how a failed call leaves the caller's
 * command, the parameter list and the exception type.
 */
using System;
using System.Threading.Tasks;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    /// <summary>
    /// SQL Server cannot run here: the T-SQL that the repository's EntityDbService writes is checked as text
    /// </summary>
    public class SqlServerTests
    {
        [Fact]
        public void Reads_render_top_aliases_nolock_joins_filters_and_order()
        {
            // TopCount of 5 becomes TOP(5) in the expected text.
            var repo = new EntityRepository<Order> { Dac = new SqlDac(), TopCount = 5 };
            repo.SetInclude(x => x.Customer);
            repo.SetFilter(x => x.Amount, FilterTypes.Over, 20);
            // A filter through the Customer navigation uses the join alias E0, and aLike with "A"
            // renders as LIKE 'A%'.
            repo.SetFilter(x => x.Customer.Name, FilterTypes.aLike, "A");
            repo.SetOrderByDescending(x => x.Amount);

            string sql = repo.EntityDbService.GetQuerySelect(DataBaseTypes.MsSql);

            // Carriage returns are stripped so the comparison does not depend on platform line
            // endings.
            Assert.Equal("SELECT TOP(5) [P0].[Id], [P0].[CustomerId], [P0].[Amount]\n"
                + "               , [E0].[Id] as [E0_Id], [E0].[Name] as [E0_Name], [E0].[Level] as [E0_Level], [E0].[Active] as [E0_Active], [E0].[Joined] as [E0_Joined], [E0].[CreatedAt] as [E0_CreatedAt]\n"
                + "  FROM [Orders] as [P0] with (nolock) \n"
                + "  LEFT OUTER JOIN [Customer] as [E0] with (nolock) ON  [P0].[CustomerId]  =  [E0].[Id] \n"
                + " WHERE 1=1  AND [P0].[Amount] > 20 AND [E0].[Name] LIKE 'A%'\n"
                + "  ORDER BY [P0].[Amount] DESC", sql.Replace("\r", ""));
        }

        [Fact]
        public void Inserts_updates_and_deletes_render_as_TSql()
        {
            var repo = new EntityRepository<Customer>();
            var item = repo.NewItem();
            item.Name = "O'Neil";
            item.Active = true;

            string insert = repo.EntityDbService.GetInsertQueryWithItemQuery(item, DataBaseTypes.MsSql);
            // The apostrophe is doubled, true renders as 1, and the unset Joined renders as null.
            // CreatedAt gets getdate(), and the appended select falls back to TOP(8192) when no
            // TopCount is set.
            Assert.StartsWith("INSERT INTO [Customer]  ([Name], [Level], [Active], [Joined], [CreatedAt]) VALUES('O''Neil', 0, 1, null, getdate());SELECT TOP(8192) [P0].[Id]", insert);
            Assert.EndsWith("WHERE 1=1    AND  [P0].[Id] = SCOPE_IDENTITY();", insert);
            // The MySql dialect quotes names with backticks instead of brackets.
            Assert.StartsWith("INSERT INTO `Customer`  (`Name`, `Level`, `Active`, `Joined`, `CreatedAt`)", repo.EntityDbService.GetInsertQueryWithItemQuery(item, DataBaseTypes.MySql));

            var loaded = Elvavo.RxControls.Data.DataModelConverter.ToModel<Customer>(Rows.Customer(2, "Bob"));
            // The loaded model goes through ModelRaiseEvent before the change, and the expected
            // update then sets only Level, the one property changed afterwards.
            repo.EntityService.ModelRaiseEvent(loaded);
            loaded.Level = 7;
            Assert.Equal("UPDATE [P0] SET [P0].[Level] = 7 FROM [Customer] as [P0] WHERE [P0].[Id] = 2;", repo.EntityDbService.GetUpdateQuery(loaded, DataBaseTypes.MsSql));
            Assert.Equal("DELETE [P0] FROM [Customer] as [P0] WHERE [P0].[Id] = 2;SELECT 1;", repo.EntityDbService.GetDeleteQuery(loaded, DataBaseTypes.MsSql));
        }

        [Fact]
        public void Column_attributes_shape_reads_inserts_and_updates()
        {
            var repo = new EntityRepository<Account>();
            var item = repo.NewItem();
            item.Id = 4;
            item.Note = "n";
            item.Owner = "o";

            // The view name is used as the FROM source unbracketed, while inserts and updates
            // still target [Account].
            Assert.Contains("FROM v_account as [P0] with (nolock)", repo.EntityDbService.GetQuerySelect(DataBaseTypes.MsSql));
            // Note is left out of the insert although it was set, and Code gets 'none' although it
            // never was.
            Assert.Equal("INSERT INTO [Account]  ([Id], [Owner], [Code], [Touched]) VALUES(4, 'o', 'none', null);", repo.EntityDbService.GetInsertQuery(item, DataBaseTypes.MsSql));

            var row = new System.Data.DataTable();
            row.Columns.Add("Id", typeof(int));
            var loaded = Elvavo.RxControls.Data.DataModelConverter.ToModel<Account>(row.Rows.Add(4));
            repo.EntityService.ModelRaiseEvent(loaded);
            loaded.Note = "x";
            loaded.Owner = "y";
            // Owner changed but is absent from the update, while Touched is always set to
            // getdate().
            Assert.Equal("UPDATE [P0] SET [P0].[Note] = 'x' ,  [P0].[Touched] = getdate() FROM [Account] as [P0] WHERE [P0].[Id] = 4;",
                repo.EntityDbService.GetUpdateQuery(loaded, DataBaseTypes.MsSql));
        }

        /// <summary>
        /// Port 1 with a two-second timeout and no retries makes connection attempts fail quickly.
        /// </summary>
        const string cs = "Server=tcp:localhost,1;Database=rx;User Id=sa;Password=x;Encrypt=false;Connect Timeout=2;ConnectRetryCount=0";

        [Fact]
        public async Task SetFromProcedure_runs_the_callers_command_on_a_new_SqlDac()
        {
            var repo = new EntityRepository<Customer> { Dac = new SqlDac { ConnectionString = cs } };
            var cmd = new SqlCommand("dbo.GetCustomers") { CommandType = System.Data.CommandType.StoredProcedure };

            await Assert.ThrowsAnyAsync<Exception>(() => repo.SetFromProcedure(cmd));

            Assert.NotNull(cmd.Connection);
            // The caller's command is bound to a new connection rather than the repository's Dac,
            // yet keeps its connection string.
            Assert.NotSame(repo.Dac, cmd.Connection);
            Assert.Contains("localhost,1", cmd.Connection.ConnectionString);
        }

        [Fact]
        public void A_failed_SqlDac_command_drops_its_parameters_and_keeps_the_error_type()
        {
            var dac = new SqlDac { ConnectionString = cs };
            dac.CommandText = "SELECT @a";
            dac.AddParameter("@a", 1);

            Assert.Throws<SqlException>(() => dac.ExecuteScalar());
            // After the failure the parameter added above is gone, and a later BeginTran still
            // surfaces SqlException.
            Assert.Empty(dac.Command.Parameters);
            Assert.Throws<SqlException>(() => dac.BeginTran());
        }
    }
}
