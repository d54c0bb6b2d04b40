/*
 * Reads joined entities from the seeded MySQL tables through EntityRepository. The tests cover
 * joins declared by attributes, joins added per read with SetInclude, SetInclude2 and SetLeftJoin,
 * and a list navigation. The constructor lays the tables anew before each test, so every test
 * starts from the same three customers, three orders and three order lines.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class JoinTests
    {
        public JoinTests() { Db.Reset(); }

        [Fact]
        public async Task Auto_navigations_and_IsAlwaysJoin_nesting_join_on_every_read()
        {
            // Dropping customer 2 to Level 0 makes the TargetFilter on OrderView.Customer exclude
            // it, while its order still joins.
            Db.Scalar("UPDATE Customer SET Level = 0 WHERE Id = 2");
            // LineView joins OrderView automatically, and OrderView's always-joined Customer is
            // then joined in the nested read as well.
            var lines = await Db.Repo<LineView>().SetDbSource();

            var pad = lines.Single(x => x.Product == "pad");
            Assert.Equal(50m, pad.Order.Amount);
            Assert.Null(pad.Order.Customer.Name); // TargetFilter "[AUTO].Level > 0" keeps Bob out
            Assert.Equal("Alice", lines.Single(x => x.Product == "ink").Order.Customer.Name);
            Assert.Equal(99m, lines.Single(x => x.Product == "ink").Order.Amount);
        }

        [Fact]
        public async Task A_cycle_of_always_joined_navigations_stops_at_the_guard()
        {
            // Node joins itself with IsAlwaysJoin, so the nested joins never end on their own; the
            // read fails with the guard's message instead of recursing further.
            var ex = await Assert.ThrowsAsync<Exception>(() => Db.Repo<Node>().SetDbSource());
            Assert.StartsWith("엔티티멥핑 연결 설정이 과도하게 많습니다. 17", ex.Message);
        }

        [Fact]
        public async Task SetInclude_one_level_nested_and_by_path()
        {
            // An include on the order's Customer fills the navigation; order 3 belongs to customer
            // 2.
            var orders = Db.Repo<Order>();
            orders.SetInclude(x => x.Customer);
            Assert.Equal("Bob", (await orders.GetOnlyItemsAsync()).Single(x => x.Id == 3).Customer.Name);

            var lines = Db.Repo<OrderLine>();
            // A nested include needs its parent included first, so Order comes before
            // Order.Customer.
            lines.SetInclude(x => x.Order);
            lines.SetInclude(x => x.Order.Customer);
            var pad = (await lines.GetOnlyItemsAsync()).Single(x => x.Product == "pad");
            Assert.Equal("Bob", pad.Order.Customer.Name);

            // Each block registers the parent include again before its child, because the last
            // block reads with only a child include and gets no Order. Here the string form names
            // Order's child, and the read runs through a DataReader.
            lines.SetInclude(x => x.Order);
            lines.SetInclude(x => x.Order, "Customer");
            lines.DefaultDataReadType = DataReadTypes.DataReader;
            Assert.Equal("Alice", (await lines.GetOnlyItemsAsync()).Single(x => x.Product == "ink").Order.Customer.Name);

            lines.SetInclude(x => x.Order);
            lines.SetInclude(x => x.Order.Customer);
            // A string include under Order.Customer fills the Orders list as well; the pen line
            // belongs to order 1 of customer 1.
            lines.SetInclude(x => x.Order.Customer, "Orders");
            Assert.Equal(1, (await lines.GetOnlyItemsAsync()).Single(x => x.Product == "pen").Order.Customer.Orders.First().CustomerId);

            lines.SetInclude(x => x.Order.Customer); // its parent is not included: nothing is joined
            Assert.Null((await lines.GetOnlyItemsAsync()).First().Order);
        }

        [Fact]
        public async Task SetInclude2_carries_the_joins_on_the_dac()
        {
            var lines = Db.Repo<OrderLine>();
            // The joins are stored on this dac and are read back by passing the same dac to
            // SelectListAsync.
            var dac = new MySqlDac { ConnectionString = Db.ConnectionString };
            lines.SetInclude2(x => x.Order, dac);
            lines.SetInclude2(x => x.Order.Customer, dac);

            var list = await lines.SelectListAsync(dac);

            Assert.Equal(new[] { "Alice", "Alice", "Bob" }, list.OrderBy(x => x.Id).Select(x => x.Order.Customer.Name));
        }

        [Fact]
        public async Task SetLeftJoin_with_an_entity_map()
        {
            var orders = Db.Repo<Order>();
            // The explicit map joins Orders.CustomerId to Customer.Id, and the target filter keeps
            // only active customers.
            orders.SetLeftJoin(x => x.Customer, new[] { new EntityMap { SourceColumn = "CustomerId", TargetColumn = "Id" } }, targetFilter: "`Customer`.Active = 1");

            var list = (await orders.GetOnlyItemsAsync()).OrderBy(x => x.Id).ToList();

            // Customer 2 is inactive, so order 3 gets a Customer object with a null name rather
            // than a null Customer.
            Assert.Equal(new[] { "Alice", "Alice", null }, list.Select(x => x.Customer.Name));
        }

        [Fact]
        public async Task A_list_navigation_is_filled_through_the_DataReader_read()
        {
            var customers = Db.Repo<Customer>();
            customers.DefaultDataReadType = DataReadTypes.DataReader;
            // The list navigation uses the Id = CustomerId mapping on Customer.Orders.
            customers.SetInclude(x => x.Orders);

            var list = (await customers.GetOnlyItemsAsync()).ToList();

            // Customer 1 has two orders, yet three customers come back, so the joined rows do not
            // multiply the parents; customer 3 has no orders.
            Assert.Equal(3, list.Count);
            Assert.Equal(new[] { 10.5m, 99m }, list.Single(x => x.Name == "Alice").Orders.Select(x => x.Amount).OrderBy(x => x));
            Assert.Equal(50m, list.Single(x => x.Name == "Bob").Orders.Single().Amount);
        }
    }
}
