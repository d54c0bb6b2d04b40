/*
 * Integration tests for EntityRepository filtering and ordering against the database. Names
 * applies one filter setup to a fresh Customer repository, orders by Name and joins the names with
 * commas, so each assertion compares a whole result set. The implied data: Alice Level 1, active,
 * joined January 2024; Bob Level 2, inactive, joined after February 2024; Carol Level above 2,
 * active, with no Joined date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class FilterTests
    {
        public FilterTests() { Db.Reset(); }

        static async Task<string> Names(Action<EntityRepository<Customer>> filter)
        {
            var repo = Db.Repo<Customer>();
            filter(repo);
            // Ordering by Name makes the joined string independent of database row order.
            repo.SetOrderby(x => x.Name);
            return string.Join(",", (await repo.GetOnlyItemsAsync()).Select(x => x.Name));
        }

        [Fact]
        public async Task SetFilter_renders_each_filter_type()
        {
            Assert.Equal("Bob", await Names(r => r.SetFilter(x => x.Name, FilterTypes.Equle, "Bob")));
            // Like matches anywhere, aLike at the start, bLike at the end, and nLike excludes
            // matches: "o" hits Bob and Carol, "Al" only Alice, "ol" only Carol.
            Assert.Equal("Bob,Carol", await Names(r => r.SetFilter(x => x.Name, FilterTypes.Like, "o")));
            Assert.Equal("Alice", await Names(r => r.SetFilter(x => x.Name, FilterTypes.aLike, "Al")));
            Assert.Equal("Carol", await Names(r => r.SetFilter(x => x.Name, FilterTypes.bLike, "ol")));
            Assert.Equal("Alice", await Names(r => r.SetFilter(x => x.Name, FilterTypes.nLike, "o")));
            Assert.Equal("Alice,Carol", await Names(r => r.SetFilter(x => x.Name, FilterTypes.In, new List<string> { "Alice", "Carol" })));
            Assert.Equal("Bob", await Names(r => r.SetFilter(x => x.Name, FilterTypes.nIn, new List<string> { "Alice", "Carol" })));
            // An empty In list matches no row rather than failing.
            Assert.Equal("", await Names(r => r.SetFilter(x => x.Name, FilterTypes.In, new List<string>())));
            Assert.Equal("Bob,Carol", await Names(r => r.SetFilter(x => x.Level, FilterTypes.Over, 1)));
            Assert.Equal("Alice", await Names(r => r.SetFilter(x => x.Level, FilterTypes.Under, 2)));
            // ndOver and ndUnder include the bound, while Over and Under exclude it.
            Assert.Equal("Bob,Carol", await Names(r => r.SetFilter(x => x.Level, FilterTypes.ndOver, 2)));
            Assert.Equal("Alice,Bob", await Names(r => r.SetFilter(x => x.Level, FilterTypes.ndUnder, 2)));
            Assert.Equal("Alice,Carol", await Names(r => r.SetFilter(x => x.Level, FilterTypes.nEqule, 2)));
            Assert.Equal("Alice,Carol", await Names(r => r.SetFilter(x => x.Active, FilterTypes.Equle, true)));
            Assert.Equal("Bob", await Names(r => r.SetFilter(x => x.Joined, FilterTypes.Over, new DateTime(2024, 2, 1))));
            // The "sql:null" value is expected to match the row whose Joined is null.
            Assert.Equal("Carol", await Names(r => r.SetFilter(x => x.Joined, FilterTypes.Equle, "sql:null")));
        }

        [Fact]
        public async Task Between_params_custom_and_raw_filters()
        {
            // Between takes a two-element array and includes both ends: Levels 1 and 2 give Alice
            // and Bob.
            Assert.Equal("Alice,Bob", await Names(r => r.SetFilter(x => x.Level, FilterTypes.Between, new object[] { 1, 2 })));
            Assert.Equal("Alice", await Names(r => r.SetFilter(x => x.Joined, FilterTypes.Between, new object[] { new DateTime(2024, 1, 1), new DateTime(2024, 2, 1) })));
            // A raw operator fragment for the column, here >= 2, gives Bob and Carol.
            Assert.Equal("Bob,Carol", await Names(r => r.SetFilter(x => x.Level, " >= 2")));
            // A fully raw filter refers to the base table by the alias P0.
            Assert.Equal("Carol", await Names(r => r.SetFilter("`P0`.`Name` = 'Carol'")));
            Assert.Equal("O'Neil", await Names(r =>
            {
                // The row is inserted inside the setup action, before the filter. A value
                // containing a single quote must still match exactly.
                Db.Scalar("INSERT INTO Customer (Name, Level, Active) VALUES ('O''Neil', 9, 0)");
                r.SetFilter(x => x.Name, FilterTypes.Equle, "O'Neil");
            }));
        }

        [Fact]
        public async Task Order_by_ascending_and_descending()
        {
            var repo = Db.Repo<Customer>();
            repo.SetOrderByDescending(x => x.Level);
            Assert.Equal(new[] { "Carol", "Bob", "Alice" }, (await repo.GetOnlyItemsAsync()).Select(x => x.Name));
            repo.SetOrderby(x => x.Active).SetOrderByDescending(x => x.Name);
            // Active sorts false first (Bob), then Name descending orders Carol before Alice. The
            // result shows the earlier Level ordering no longer applies.
            Assert.Equal(new[] { "Bob", "Carol", "Alice" }, (await repo.GetOnlyItemsAsync()).Select(x => x.Name));
        }

        [Fact]
        public async Task A_filter_on_a_joined_member_filters_the_join()
        {
            var orders = Db.Repo<Order>();
            orders.SetInclude(ord => ord.Customer);
            // The filter goes through the included Customer, so only Alice's orders (10.5 and 99)
            // come back, each with its Customer loaded.
            orders.SetFilter(ord => ord.Customer.Name, FilterTypes.Equle, "Alice");

            var list = (await orders.GetOnlyItemsAsync()).ToList();

            Assert.Equal(new[] { 10.5m, 99m }, list.Select(x => x.Amount).OrderBy(x => x));
            Assert.All(list, x => Assert.Equal("Alice", x.Customer.Name));
        }

        [Fact]
        public async Task Dac_carried_conditions_and_the_refusal_of_mixed_ones()
        {
            var repo = Db.Repo<Customer>();
            var dac = new MySqlDac { ConnectionString = Db.ConnectionString };
            repo.SetFilter2(x => x.Level, FilterTypes.Over, 1, dac);
            repo.SetOrderByDescending2(x => x.Level, dac);
            // Conditions set with the 2 variants travel on the dac: Level above 1, highest Level
            // first.
            Assert.Equal(new[] { "Carol", "Bob" }, (await repo.SelectListAsync(dac)).Select(x => x.Name));

            repo.SetOrderby2(x => x.Name, dac);
            // Alice is back, so the dac's earlier conditions were used up by the previous select;
            // with 2 passed, only two rows return.
            Assert.Equal(new[] { "Alice", "Bob" }, (await repo.SelectListAsync(dac, 2)).Select(x => x.Name));

            repo.SetFilter(x => x.Level, FilterTypes.Equle, 1);
            repo.SetFilter2(x => x.Level, FilterTypes.Equle, 2, dac);
            // Mixing a repository filter with a dac filter throws, and afterwards both filter
            // lists are empty.
            var ex = await Assert.ThrowsAsync<Exception>(() => repo.SelectListAsync(dac));
            Assert.Equal("UseDacEntity Mode에서는 혼합조건이 발견 되었습니다.", ex.Message);
            Assert.Empty(repo.Filters);
            Assert.Empty(dac.Filters);
        }
    }
}
