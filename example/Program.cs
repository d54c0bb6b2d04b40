/*
 * Runs a round trip against a MySQL database through the repository layer, sharing one data-access
 * object and connection string between repositories and raw commands. It creates and empties two
 * tables, inserts customers, then inserts orders that copy the customers' Ids read after their
 * Save. It reads orders back with a filter, a sort and the joined customer, edits and deletes
 * through Save, and checks each result with a raw scalar query. The last step only builds SQL from
 * a typed query and prints it without running it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Threading.Tasks;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework;
using Elvavo.RxEntityFramework.DbDac;
using Elvavo.RxEntityFramework.V2;

[Table("shop_customer")]
public class ShopCustomer : BaseEntity
{
    /// <summary>
    /// Each setter stores the value and then raises OnPropertyChanged; the edit step later prints
    /// the changed fields from __UpdateFields.
    /// </summary>
    int id; string name; string city;
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get => id; set { id = value; OnPropertyChanged(); } }
    public string Name { get => name; set { name = value; OnPropertyChanged(); } }
    public string City { get => city; set { city = value; OnPropertyChanged(); } }
}

[Table("shop_order")]
public class ShopOrder : BaseEntity
{
    int id; int customerId; decimal amount; DateTime? created;
    [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get => id; set { id = value; OnPropertyChanged(); } }
    public int CustomerId { get => customerId; set { customerId = value; OnPropertyChanged(); } }
    public decimal Amount { get => amount; set { amount = value; OnPropertyChanged(); } }
    /// <summary>
    /// Created is never set in code, so the insert printout shows whatever value it holds after
    /// Save.
    /// </summary>
    [DbValue("getdate()")]
    public DateTime? Created { get => created; set { created = value; OnPropertyChanged(); } }
    /// <summary>
    /// Mapping pairs this entity's CustomerId with ShopCustomer.Id; SetInclude and the typed Join
    /// both name this property.
    /// </summary>
    [EntityJoin(Mapping = new[] { "CustomerId = Id" })]
    public virtual ShopCustomer Customer { get; set; }
}

public static class Program
{
    public static async Task Main()
    {
        string cs = Environment.GetEnvironmentVariable("RXEF_MYSQL") ?? throw new InvalidOperationException("Set RXEF_MYSQL (. .ci/mariadb.sh)");
        var dac = new MySqlDac { ConnectionString = cs };
        // Both tables are emptied so every run starts with only the rows inserted below.
        dac.CommandText = @"CREATE TABLE IF NOT EXISTS shop_customer (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50), City VARCHAR(50));
CREATE TABLE IF NOT EXISTS shop_order (Id INT AUTO_INCREMENT PRIMARY KEY, CustomerId INT NOT NULL, Amount DECIMAL(10,2) NOT NULL, Created DATETIME NULL);
DELETE FROM shop_order; DELETE FROM shop_customer;";
        dac.ExecuteNonQuery();

        // insert
        var customers = new EntityRepository<ShopCustomer> { Dac = dac, DbType = DataBaseTypes.MySql };
        foreach (var (name, city) in new[] { ("Kim", "Seoul"), ("Lee", "Busan") })
        {
            var c = customers.NewItem();
            c.Name = name;
            c.City = city;
            customers.Add(c);
        }
        customers.Save();
        Console.WriteLine("inserted customers: " + string.Join(", ", customers.Select(c => c.Id + " " + c.Name)));

        var orders = new EntityRepository<ShopOrder> { Dac = dac, DbType = DataBaseTypes.MySql };
        // The first element is an index into customers, not an Id: Kim gets orders of 12.5 and 40,
        // and Lee gets 7.
        foreach (var (customer, amount) in new[] { (0, 12.5m), (0, 40m), (1, 7m) })
        {
            var o = orders.NewItem();
            o.CustomerId = customers[customer].Id;
            o.Amount = amount;
            orders.Add(o);
        }
        orders.Save();
        Console.WriteLine("inserted orders: " + string.Join(", ", orders.Select(o => o.Id + " " + o.Amount + " at " + o.Created)));

        // read with a filter, an order and an include
        orders = new EntityRepository<ShopOrder> { Dac = dac, DbType = DataBaseTypes.MySql };
        orders.SetInclude(x => x.Customer);
        // Of 12.5, 40 and 7, this keeps 40 and 12.5, and the descending sort makes orders[0] the
        // 40 order and orders[1] the 12.5 order.
        orders.SetFilter(x => x.Amount, FilterTypes.Over, 10);
        orders.SetOrderByDescending(x => x.Amount);
        await orders.SetDbSource();
        Console.WriteLine("orders over 10: " + string.Join(", ", orders.Select(o => o.Amount + " by " + o.Customer.Name + " of " + o.Customer.City)));

        // edit and save
        orders[0].Amount = 45m;
        Console.WriteLine("edited fields: " + string.Join(", ", orders[0].__UpdateFields));
        orders.Save();
        // Reads the stored amount straight from the table, bypassing the repository, to confirm
        // the edit to 45 was saved.
        dac.CommandText = "SELECT Amount FROM shop_order WHERE Id = " + orders[0].Id;
        Console.WriteLine("saved amount: " + dac.ExecuteScalar());

        // delete
        orders.Remove(orders[1]);
        orders.Save();
        dac.CommandText = "SELECT COUNT(*) FROM shop_order";
        Console.WriteLine("orders left: " + dac.ExecuteScalar());

        // V2 typed query, rendered as T-SQL
        string sql = EntityContext.For<ShopOrder>().Select(dac).Join(x => x.Customer)
            .Where(x => x.Customer.City == "Seoul" && x.Amount > 10).ToSql();
        Console.WriteLine("V2 SQL:\n" + sql);
    }
}
