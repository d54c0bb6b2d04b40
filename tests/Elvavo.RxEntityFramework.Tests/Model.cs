/*
 * Declares the entity types that the tests map to MySQL tables. Tracked types use change-notifying
 * setters, and EntityJoin attributes pair a column on this side with one on the joined side.
 * Variant types reuse the same tables under other join modes or attributes. Helpers build an
 * in-memory DataRow or reach the test database, which Db.Reset drops and reseeds. The assembly
 * attribute turns off parallel test runs, so no two tests reset or use that shared database at
 * once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework;
using Elvavo.RxEntityFramework.DbDac;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvavo.RxEntityFramework.Tests
{
    [Table("Customer")]
    public class Customer : BaseEntity
    {
        /// <summary>
        /// Backing fields let each setter call OnPropertyChanged, which marks a loaded item as
        /// updated and records the changed field name.
        /// </summary>
        int id; string name; int level; bool active; DateTime? joined; DateTime? createdAt;

        /// <summary>
        /// Identity key: the database assigns the id on insert, and it is written back to the item.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get => id; set { id = value; OnPropertyChanged(); } }
        public string Name { get => name; set { name = value; OnPropertyChanged(); } }
        public int Level { get => level; set { level = value; OnPropertyChanged(); } }
        public bool Active { get => active; set { active = value; OnPropertyChanged(); } }
        public DateTime? Joined { get => joined; set { joined = value; OnPropertyChanged(); } }
        /// <summary>
        /// CreatedAt is filled from a database-side value on insert; the save test finds it set
        /// afterwards.
        /// </summary>
        [DbValue("getdate()")]
        public DateTime? CreatedAt { get => createdAt; set { createdAt = value; OnPropertyChanged(); } }
        /// <summary>
        /// Each mapping pairs this entity's column, on the left, with the joined entity's column;
        /// here Customer.Id pairs with Orders.CustomerId, giving a list.
        /// </summary>
        [EntityJoin(Mapping = new[] { "Id = CustomerId" })]
        public List<Order> Orders { get; set; }
    }

    [Table("Orders")]
    public class Order : BaseEntity
    {
        int id; int customerId; decimal amount;

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get => id; set { id = value; OnPropertyChanged(); } }
        public int CustomerId { get => customerId; set { customerId = value; OnPropertyChanged(); } }
        public decimal Amount { get => amount; set { amount = value; OnPropertyChanged(); } }
        /// <summary>
        /// The reverse pairing, Orders.CustomerId to Customer.Id, gives a single customer.
        /// </summary>
        [EntityJoin(Mapping = new[] { "CustomerId = Id" })]
        public Customer Customer { get; set; }
    }

    [Table("OrderLine")]
    public class OrderLine : BaseEntity
    {
        int id; int orderId; string product;

        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get => id; set { id = value; OnPropertyChanged(); } }
        public int OrderId { get => orderId; set { orderId = value; OnPropertyChanged(); } }
        public string Product { get => product; set { product = value; OnPropertyChanged(); } }
        [EntityJoin(Mapping = new[] { "OrderId = Id" })]
        public Order Order { get; set; }
    }

    /// <summary>
    /// Orders with its customer joined on every read (Mode Auto) and always joined when nested (IsAlwaysJoin)
    /// </summary>
    [Table("Orders")]
    public class OrderView : BaseEntity
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// [AUTO] in the target filter stands for the joined table's alias, which the V2 rendering
        /// replaces with the join alias.
        /// </summary>
        [EntityJoin(Mapping = new[] { "CustomerId = Id" }, Mode = EntityMappingModes.Auto, IsAlwaysJoin = true, TargetFilter = "[AUTO].Level > 0")]
        public Customer Customer { get; set; }
    }

    [Table("OrderLine")]
    public class LineView : BaseEntity
    {
        [Key]
        public int Id { get; set; }
        public string Product { get; set; }
        public int OrderId { get; set; }
        /// <summary>
        /// Auto mode joins Order on every read of LineView, and with it OrderView's own
        /// always-joined Customer.
        /// </summary>
        [EntityJoin(Mapping = new[] { "OrderId = Id" }, Mode = EntityMappingModes.Auto)]
        public OrderView Order { get; set; }
    }

    /// <summary>
    /// A self-reference that is always joined: a cycle
    /// </summary>
    public class Node : BaseEntity
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        /// <summary>
        /// Auto mode with IsAlwaysJoin on a link to the same type makes every nested join request
        /// another one.
        /// </summary>
        [EntityJoin(Mapping = new[] { "ParentId = Id" }, Mode = EntityMappingModes.Auto, IsAlwaysJoin = true)]
        public Node Parent { get; set; }
    }

    /// <summary>
    /// V2 query root: a joined customer with a join filter, and a property that is not a join
    /// </summary>
    [Table("Orders", Schema = "sales")]
    public class SalesOrder : BaseEntity
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public decimal Amount { get; set; }
        public DateTime? Shipped { get; set; }
        public bool Paid { get; set; }
        /// <summary>
        /// Both pairings are joined with AND, and the filter is appended to the ON clause with
        /// [AUTO] replaced by the join alias.
        /// </summary>
        [EntityJoin(Mapping = new[] { "CustomerId = Id", "Region = Region" }, TargetFilter = "[AUTO].[Active] = 1")]
        public Customer Customer { get; set; }
        /// <summary>
        /// Without an EntityJoin attribute, this navigation is refused as a join path.
        /// </summary>
        public Order Plain { get; set; }
    }

    /// <summary>
    /// Column attributes: a view to read from, a read-only column, columns kept out of insert or update, db values
    /// </summary>
    [Table("Account"), EntityViewTable("v_account")]
    public class Account : BaseEntity
    {
        /// <summary>
        /// Only properties with backing fields raise change notifications; Id and Total are plain
        /// auto-properties.
        /// </summary>
        string note; string owner; string code; DateTime? touched;

        [Key]
        public int Id { get; set; }
        [System.ComponentModel.ReadOnly(true)]
        public string Total { get; set; }
        [DbApplyAction(IsNew = false)]
        public string Note { get => note; set { note = value; OnPropertyChanged(); } }
        [DbApplyAction(IsUpdate = false)]
        public string Owner { get => owner; set { owner = value; OnPropertyChanged(); } }
        [DbValue("none", ApplyOption = DbValueAttribute.ApplyOptions.NullOrEmpty)]
        public string Code { get => code; set { code = value; OnPropertyChanged(); } }
        [DbValue("getdate()", IsNew = false, IsUpdate = true)]
        public DateTime? Touched { get => touched; set { touched = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// In-memory rows shaped as the database returns them
    /// </summary>
    public static class Rows
    {
        /// <summary>
        /// Builds a one-row table with Customer's columns except CreatedAt and Orders, with Level
        /// 2, Active false and Joined as DBNull, as a read of a row without a join date returns it.
        /// </summary>
        public static System.Data.DataRow Customer(int id, string name)
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Level", typeof(int));
            table.Columns.Add("Active", typeof(bool));
            table.Columns.Add("Joined", typeof(DateTime));
            return table.Rows.Add(id, name, 2, false, DBNull.Value);
        }
    }

    /// <summary>
    /// The MariaDB test database (RXEF_MYSQL, set by .ci/mariadb.sh), laid anew for each test
    /// </summary>
    public static class Db
    {
        /// <summary>
        /// The variable is read on every access, and a missing one fails the test at once with a
        /// message saying where it is set.
        /// </summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("RXEF_MYSQL") ?? throw new InvalidOperationException("RXEF_MYSQL is not set: source .ci/mariadb.sh");

        public static void Reset()
        {
            // Dropping and recreating the tables restarts AUTO_INCREMENT, so the seeded rows get
            // ids 1 to 3 and the next insert gets 4. Orders 1 and 2 belong to customer 1 and order
            // 3 to customer 2, order line n belongs to order n, and CreatedAt is left null.
            Exec(@"DROP TABLE IF EXISTS OrderLine, Orders, Customer;
CREATE TABLE Customer (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), Level INT NOT NULL, Active TINYINT(1) NOT NULL, Joined DATETIME NULL, CreatedAt DATETIME NULL);
CREATE TABLE Orders (Id INT AUTO_INCREMENT PRIMARY KEY, CustomerId INT NOT NULL, Amount DECIMAL(10,2) NOT NULL);
CREATE TABLE OrderLine (Id INT AUTO_INCREMENT PRIMARY KEY, OrderId INT NOT NULL, Product VARCHAR(50));
INSERT INTO Customer (Name, Level, Active, Joined) VALUES ('Alice', 1, 1, '2024-01-10'), ('Bob', 2, 0, '2024-03-05'), ('Carol', 3, 1, NULL);
INSERT INTO Orders (CustomerId, Amount) VALUES (1, 10.50), (1, 99.00), (2, 50.00);
INSERT INTO OrderLine (OrderId, Product) VALUES (1, 'pen'), (2, 'ink'), (3, 'pad');");
        }

        /// <summary>
        /// Gives the tests Exec for checks and for changing rows outside a repository.
        /// </summary>
        public static object Scalar(string sql) => Exec(sql);

        /// <summary>
        /// Each call opens its own connection, apart from any transaction a repository's dac has
        /// open; ExecuteScalar returns the first column of the first row, or null when there is
        /// none.
        /// </summary>
        static object Exec(string sql)
        {
            using var conn = new MySqlConnection(ConnectionString);
            conn.Open();
            using var cmd = new MySqlCommand(sql, conn);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Each repository gets its own MySqlDac instance and the MySql database type.
        /// </summary>
        public static EntityRepository<T> Repo<T>() where T : BaseEntity, new()
        {
            return new EntityRepository<T> { Dac = new MySqlDac { ConnectionString = ConnectionString }, DbType = DataBaseTypes.MySql };
        }
    }
}
