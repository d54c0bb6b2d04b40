/*
 * Runs EntityRepository against the seeded MySQL tables. The tests cover loading into the
 * repository or into a separate list, filtered and ordered reads, change tracking, Save for
 * inserts, updates and deletes, single-item writes, and the item state manager around a
 * rolled-back transaction. The constructor resets the tables before each test, so seeded ids 1 to
 * 3 hold and the first insert gets id 4.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxEntityFramework.DbDac;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class RepositoryTests
    {
        public RepositoryTests() { Db.Reset(); }

        [Fact]
        public async Task SetDbSource_loads_the_table_rows_as_entities()
        {
            var repo = Db.Repo<Customer>();
            // SetDbSource fills the repository itself; each item starts neither new nor updated
            // and keeps a Customer in __objectStateEntry to diff against later.
            await repo.SetDbSource();

            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, repo.OrderBy(x => x.Id).Select(x => x.Name));
            Assert.True(repo.All(x => !x.__IsNew && !x.__IsUpdate && x.__objectStateEntry is Customer));
            // DATETIME and TINYINT(1) columns come back as DateTime and bool.
            Assert.Equal(new DateTime(2024, 1, 10), repo.First(x => x.Id == 1).Joined);
            Assert.True(repo.First(x => x.Id == 1).Active);
        }

        [Fact]
        public async Task GetDbSource_and_GetOnlyItems_read_through_both_read_types()
        {
            var repo = Db.Repo<Customer>();

            // GetDbSource returns a separate list and leaves the repository empty.
            var copy = await repo.GetDbSource();
            Assert.Equal(3, copy.Count);
            Assert.Empty(repo);
            Assert.Equal(3, repo.GetOnlyItems().Count());

            // With the DataReader read type, returned items are still tracked, so a change marks
            // them as updated.
            repo.DefaultDataReadType = DataReadTypes.DataReader;
            var read = (await repo.GetOnlyItemsAsync()).ToList();
            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, read.Select(x => x.Name).OrderBy(x => x));
            read[0].Name = "changed";
            Assert.True(read[0].__IsUpdate);
        }

        [Fact]
        public async Task Select_SelectList_with_top_and_FirstOrDefault()
        {
            var repo = Db.Repo<Customer>();

            Assert.Equal(3, (await repo.SelectAsync()).Count());
            Assert.Equal(3, (await repo.SelectListAsync()).Count);
            // top limits the row count, here to 2 of the 3 rows.
            Assert.Equal(2, (await repo.SelectListAsync(top: 2)).Count);

            // Order and filter stay set on the repository for later reads: the highest Level is 3,
            // and a filter matching no row makes FirstOrDefaultAsync return null.
            repo.SetOrderByDescending(x => x.Level);
            Assert.Equal("Carol", (await repo.FirstOrDefaultAsync()).Name);
            repo.SetFilter(x => x.Name, FilterTypes.Equle, "Nobody");
            Assert.Null(await repo.FirstOrDefaultAsync());
        }

        [Fact]
        public async Task Editing_a_loaded_item_marks_it_updated_with_only_that_field()
        {
            var repo = Db.Repo<Customer>();
            await repo.SetDbSource();
            var bob = repo.Single(x => x.Name == "Bob");

            // Level 2 becomes 7, so Level is the only recorded field and the only column that
            // differs from the snapshot.
            bob.Level = 7;

            Assert.True(bob.__IsUpdate);
            Assert.Equal(new[] { "Level" }, bob.__UpdateFields);
            Assert.Single(repo.EditedItems);
            Assert.Equal(new[] { "Level" }, repo.GetDiffEntityFieldNames(bob, (Customer)bob.__objectStateEntry).Select(x => x.ColumnName));
        }

        [Fact]
        public void Save_inserts_new_items_with_their_identity_and_db_value()
        {
            // DbType left at its default: Save takes MySql from the MySqlDac
            var repo = new EntityRepository<Customer> { Dac = new MySqlDac { ConnectionString = Db.ConnectionString } };
            // NewItem creates the item, but Add puts it in the list; from then on it is listed
            // among NewItems.
            var dave = repo.NewItem();
            dave.Name = "Dave";
            dave.Level = 4;
            repo.Add(dave);
            Assert.Same(dave, repo.NewItems.Single());

            // Three seeded rows mean the identity gives 4, the db value fills CreatedAt, and the
            // log holds one Insert entry for the same item.
            var log = repo.Save();

            Assert.Equal(4, dave.Id);
            Assert.False(dave.__IsNew);
            Assert.NotNull(dave.CreatedAt);
            Assert.Equal(RxEntityChangeType.Insert, log.Single().SaveType);
            Assert.Same(dave, log.Single().Item);
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM Customer WHERE Name = 'Dave' AND CreatedAt IS NOT NULL")));

            // Backslashes must reach the column as written, and the same value must work as a
            // filter parameter.
            dave.Name = @"mysql: C:\temp\";
            repo.Save();
            Assert.Equal(@"mysql: C:\temp\", Db.Scalar("SELECT Name FROM Customer WHERE Id = 4"));
            repo.SetFilter(x => x.Name, FilterTypes.Equle, dave.Name);
            Assert.Equal(4, repo.GetOnlyItems().Single().Id);
        }

        [Fact]
        public void SetSourceDac_without_a_Dac_creates_one_of_the_DbType()
        {
            // With no Dac set, SetSourceDac creates one that matches DbType.
            var repo = new EntityRepository<Customer> { DbType = DataBaseTypes.MySql };
            repo.SetSourceDac();
            Assert.IsType<MySqlDac>(repo.Dac);
        }

        [Fact]
        public async Task Save_updates_only_the_changed_columns_and_deletes_removed_items()
        {
            var repo = Db.Repo<Customer>();
            await repo.SetDbSource();
            repo.Single(x => x.Name == "Bob").Level = 7;
            repo.Remove(repo.Single(x => x.Name == "Carol"));
            // Row 2's Name is changed outside the repository after the local Level edit.
            Db.Scalar("UPDATE Customer SET Name = 'Robert' WHERE Id = 2");

            // Only Level is written for row 2, so the outside Name change survives as Robert 7 and
            // the removed row is deleted. The log stays empty, and the repository then shows the
            // row's current name with no edited items left.
            var log = repo.Save();

            Assert.Empty(log);
            Assert.Equal("Robert 7", Db.Scalar("SELECT CONCAT(Name, ' ', Level) FROM Customer WHERE Id = 2"));
            Assert.Equal(2L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM Customer")));
            Assert.Equal(new[] { "Alice", "Robert" }, repo.Select(x => x.Name).OrderBy(x => x));
            Assert.Empty(repo.EditedItems);
        }

        [Fact]
        public async Task Save_drops_an_edited_item_whose_row_is_gone()
        {
            var repo = Db.Repo<Customer>();
            await repo.SetDbSource();
            repo.Single(x => x.Name == "Bob").Level = 7;
            // The edited row is deleted outside the repository before Save.
            Db.Scalar("DELETE FROM Customer WHERE Id = 2");

            repo.Save();

            // Save removes the item from the list once its row no longer exists.
            Assert.DoesNotContain(repo, x => x.Name == "Bob");
        }

        [Fact]
        public async Task OnlyEntity_writes_insert_update_and_delete_one_item()
        {
            var repo = Db.Repo<Customer>();

            var eve = repo.NewItem();
            eve.Name = @"Eve C:\temp\";
            // The insert returns the item with id 4, the simple insert takes 5, and InsertOrUpdate
            // inserts a new item as 6.
            var inserted = await repo.OnlyEntityInsert(eve);
            Assert.Equal(4, inserted.Id);

            var fay = repo.NewItem();
            fay.Name = "Fay";
            await repo.OnlyEntitySimpleInsert(fay);
            var gus = repo.NewItem();
            gus.Name = "Gus";
            Assert.Equal(6, (await repo.OnlyEntityInsertOrUpdate(gus)).Id);

            var alice = (await repo.GetOnlyItemsAsync()).Single(x => x.Name == "Alice");
            // An item loaded from the database is updated, and InsertOrUpdate takes the update
            // path for it.
            Assert.Equal("Alice", (await repo.OnlyEntityUpdate(alice)).Name);
            alice.Level = 5;
            Assert.Equal(5, (await repo.OnlyEntityInsertOrUpdate(alice)).Level);

            // Deleting the first inserted item leaves the three seeded rows, with customer 1 at
            // Level 5, plus the two later inserts, whose Level stays 0.
            repo.OnlyEntityDelete(inserted);

            Assert.Equal("Alice:5,Bob:2,Carol:3,Fay:0,Gus:0", Db.Scalar("SELECT GROUP_CONCAT(Name, ':', Level ORDER BY Name) FROM Customer"));
        }

        [Fact]
        public async Task Revert_after_a_rolled_back_save_brings_the_items_back_with_tracking()
        {
            var repo = Db.Repo<Customer>();
            await repo.SetDbSource();
            // The state manager is started before the edits and the transaction.
            repo.StartItemStateManager();
            var bob = repo.Single(x => x.Name == "Bob");
            bob.Level = 9;
            var dave = repo.NewItem();
            dave.Name = "Dave";
            repo.Add(dave);
            repo.Remove(repo.Single(x => x.Name == "Alice"));

            // Save runs inside the dac's transaction; after the rollback the database holds the
            // three seeded rows again, and Revert brings the list back to its state before Save.
            repo.Dac.BeginTran();
            repo.Save();
            repo.Dac.RollBack();
            repo.RevertItemStateManager();

            Assert.Equal(3L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM Customer")));
            // The removed first customer is back in the list flagged as removed, the edited item
            // keeps Level 9 and its update flag, and the added item is new again.
            Assert.Equal(new[] { "Alice", "Bob", "Carol", "Dave" }, repo.Select(x => x.Name));
            Assert.True(repo[0].__IsRemove);
            var bobBack = repo.Single(x => x.Name == "Bob");
            Assert.Equal(9, bobBack.Level);
            Assert.True(bobBack.__IsUpdate);
            Assert.True(repo.Single(x => x.Name == "Dave").__IsNew);

            // Tracking still works after the revert, so the name edit joins Level in
            // __UpdateFields.
            bobBack.Name = "Bobby";
            Assert.Equal(new[] { "Name", "Level" }, bobBack.__UpdateFields);
            // With the manager closed, this Save commits: row 2 gets both edits, the removed row
            // is deleted, and the new one is inserted last by id.
            repo.CloseItemStateManager();
            repo.Save();
            Assert.Equal("Bobby 9", Db.Scalar("SELECT CONCAT(Name, ' ', Level) FROM Customer WHERE Id = 2"));
            Assert.Equal("Bobby,Carol,Dave", Db.Scalar("SELECT GROUP_CONCAT(Name ORDER BY Id) FROM Customer"));
        }
    }
}
