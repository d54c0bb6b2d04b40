/*
 * Checks the SQL text that the V2 query builder renders from lambda expressions, without running
 * it. Joins must be registered with Join before Where can use their properties. Constructs the
 * builder cannot translate throw instead of producing SQL.
 */
using System;
using System.Linq;
using Elvavo.RxEntityFramework.DbDac;
using Elvavo.RxEntityFramework.V2;
using Elvavo.RxEntityFramework.V2.Query;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class QueryV2Tests
    {
        /// <summary>
        /// The dac has no connection string, and only ToSql or Join is called on the builder.
        /// </summary>
        readonly MySqlDac dac = new MySqlDac();

        [Fact]
        public void ToSql_renders_joins_and_predicates()
        {
            // Captured locals, and a member of a captured object, are sent as parameters rather
            // than written into the text.
            decimal min = 10m;
            var day = (DateTime?)new DateTime(2024, 5, 1);
            var limits = new { Max = 500m };

            // Each Where is ANDed after the previous one, and parameters are numbered from @p0
            // upward across the whole query in order of appearance; bare boolean members such as
            // Active and Paid are compared with a parameter.
            string sql = EntityContext.For<SalesOrder>().Select(dac)
                .Join(x => x.Customer)
                .Where(x => x.Amount > min && (x.Customer.Name == null || !x.Customer.Active))
                .Where(x => x.Customer.Name.Contains("li") || x.Customer.Name.StartsWith("A") || x.Customer.Name.EndsWith("e"))
                .Where(x => DbFx.SmallDate(x.Shipped) == day && x.Paid && x.Customer.Joined != null && x.Amount <= limits.Max)
                .Between(x => x.Customer.Level, 1, 3)
                .ToSql();

            // The root gets alias P0 and the join P1. Both pairings and the target filter land in
            // the ON clause, Contains, StartsWith and EndsWith become LIKE, null comparisons
            // become IS NULL or IS NOT NULL, SmallDate becomes a CAST to DATE, and Between becomes
            // >= and <=.
            Assert.Equal("SELECT [P0].*\n"
                + "FROM [sales].[Orders] AS [P0]\n"
                + "LEFT JOIN [Customer] AS [P1] ON [P0].[CustomerId] = [P1].[Id] AND [P0].[Region] = [P1].[Region] AND [P1].[Active] = 1\n"
                + "WHERE (([P0].[Amount] > @p0) AND ([P1].[Name] IS NULL OR (NOT ([P1].[Active] = @p1))))"
                + " AND ((([P1].[Name] LIKE @p2) OR ([P1].[Name] LIKE @p3)) OR ([P1].[Name] LIKE @p4))"
                + " AND ((((CAST([P0].[Shipped] AS DATE) = @p5) AND ([P0].[Paid] = @p6)) AND [P1].[Joined] IS NOT NULL) AND ([P0].[Amount] <= @p7))"
                + " AND (([P1].[Level] >= @p8) AND ([P1].[Level] <= @p9))", sql.Replace("\r", ""));

            DateTime? none = null;
            // A captured variable that is null renders IS NULL and takes no parameter.
            Assert.EndsWith("WHERE [P0].[Shipped] IS NULL", EntityContext.For<SalesOrder>().Select(dac).Where(x => x.Shipped == none).ToSql());
            // Between with an explicit long type argument still works on the int Id.
            Assert.EndsWith("WHERE (([P0].[Id] >= @p0) AND ([P0].[Id] <= @p1))", EntityContext.For<SalesOrder>().Select(dac).Between<long>(x => x.Id, 1, 3).ToSql());
        }

        [Fact]
        public void ToSql_refuses_what_it_cannot_translate()
        {
            // Using a join path in Where fails at ToSql unless Join registered it.
            var notJoined = Assert.Throws<InvalidOperationException>(() => EntityContext.For<SalesOrder>().Select(dac).Where(x => x.Customer.Name == "A").ToSql());
            Assert.Equal("Join path 'Customer' must be registered before it can be used in Where.", notJoined.Message);

            // Collection and non-join navigations fail at the Join call itself, before ToSql.
            var collection = Assert.Throws<InvalidOperationException>(() => EntityContext.For<Customer>().Select(dac).Join(x => x.Orders));
            Assert.Equal("Collection join 'Orders' is not supported in V2 yet.", collection.Message);

            var plain = Assert.Throws<InvalidOperationException>(() => EntityContext.For<SalesOrder>().Select(dac).Join(x => x.Plain));
            Assert.Equal("Property 'Plain' is not a join path.", plain.Message);

            // An unsupported string method fails at ToSql with NotSupportedException.
            var method = Assert.Throws<NotSupportedException>(() => EntityContext.For<Customer>().Select(dac).Where(x => x.Name.ToUpper() == "A").ToSql());
            Assert.Equal("Method 'ToUpper' is not supported.", method.Message);
        }
    }
}
