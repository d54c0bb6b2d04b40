/*
 * Tests the conversion and helper layer without a database: DataTable rows mapped to entities,
 * comparing and copying properties, small extensions, JSON cloning and AsyncLock. Each test builds
 * its own data in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Elvavo.RxControls.Data;
using Elvavo.RxControls.Data.Entity;
using Elvavo.RxControls.Data.Entity.ArrayExtensions;
using Elvavo.RxEntityFramework.Data;
using RxEntityFramework.DbDac;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class ConverterTests
    {
        public enum Grade { Low = 1, High = 2 }

        /// <summary>
        /// Covers an enum, a nullable int, a nullable DateTime and a string, each tested with a
        /// present value and with DBNull.
        /// </summary>
        public class Scored : BaseEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public Grade Grade { get; set; }
            public int? Points { get; set; }
            public DateTime? Seen { get; set; }
        }

        public class WithSetterOnly : Scored
        {
            /// <summary>
            /// A write-only property, used to check that comparison does not try to read it.
            /// </summary>
            public string Secret { set { } }
        }

        static DataTable Table()
        {
            var table = new DataTable();
            // Id is long here while the property is int, so mapping must convert rather than
            // assign.
            table.Columns.Add("Id", typeof(long));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Grade", typeof(int));
            table.Columns.Add("Points", typeof(int));
            table.Columns.Add("Seen", typeof(DateTime));
            table.Rows.Add(1L, "a", 2, 40, new DateTime(2024, 1, 2));
            // The second row holds DBNull in every nullable column, and each must map to null.
            table.Rows.Add(2L, DBNull.Value, 1, DBNull.Value, DBNull.Value);
            return table;
        }

        [Fact]
        public void ToModels_maps_enum_nullable_and_null_columns_with_a_snapshot()
        {
            List<Scored> models = DataModelConverter.ToModels<Scored>(Table());

            Assert.Equal((1, "a", Grade.High, (int?)40, (DateTime?)new DateTime(2024, 1, 2)), (models[0].Id, models[0].Name, models[0].Grade, models[0].Points, models[0].Seen));
            Assert.Equal((2, (string)null, Grade.Low, (int?)null, (DateTime?)null), (models[1].Id, models[1].Name, models[1].Grade, models[1].Points, models[1].Seen));
            // Each mapped row also carries a separate Scored snapshot with the same values.
            var snapshot = Assert.IsType<Scored>(models[0].__objectStateEntry);
            Assert.NotSame(models[0], snapshot);
            Assert.Equal((1, "a", (int?)40), (snapshot.Id, snapshot.Name, snapshot.Points));
            // With alias E1, ToModel reads the E1_Name column ("b") instead of Name ("root").
            Assert.Equal("b", ((Scored)DataModelConverter.ToModel(typeof(Scored), RowWithAlias(), "E1")).Name);

            var bad = Table();
            bad.Columns.Remove("Points");
            bad.Columns.Add("Points", typeof(string));
            bad.Rows[0]["Points"] = "many";
            // Text that cannot convert to int? makes the whole ToModels call throw
            // FormatException.
            Assert.Throws<FormatException>(() => DataModelConverter.ToModels<Scored>(bad));
        }

        static DataRow RowWithAlias()
        {
            var table = new DataTable();
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("E1_Name", typeof(string));
            return table.Rows.Add("root", "b");
        }

        [Fact]
        public void Compare_and_copy_public_instance_properties()
        {
            var a = new Scored { Id = 1, Name = "a", Points = 3, __IsNew = true };
            var b = new Scored { Id = 1, Name = "b", Points = null };
            var changed = new List<string>();

            Assert.False(DataModelConverter.PublicInstancePropertiesEqual(a, b, ref changed));
            // Only Name and Points are reported. __IsNew also differs but is not, so bookkeeping
            // members are not compared.
            Assert.Equal(new[] { "Name", "Points" }, changed);
            Assert.True(DataModelConverter.PublicInstancePropertiesEqual(a, new Scored { Id = 1, Name = "a", Points = 3 }, ref changed));
            // changed is emptied by the next call, not accumulated.
            Assert.Empty(changed);
            Assert.True(DataModelConverter.PublicInstancePropertiesEqual(new WithSetterOnly { Id = 1 }, new WithSetterOnly { Id = 1 }, ref changed));

            var copy = new Scored();
            DataModelConverter.PublicInstancePropertiesCopy(a, copy);
            // A plain copy takes the data members but leaves __IsNew false.
            Assert.Equal(("a", (int?)3, false), (copy.Name, copy.Points, copy.__IsNew));
            var all = new Scored();
            DataModelConverter.PublicInstancePropertiesCopy(a, all, "Name");
            // Passing Name skips Name yet now copies __IsNew, so the given names replace the
            // default skipped set.
            Assert.Equal(((string)null, (int?)3, true), (all.Name, all.Points, all.__IsNew));

            // The five declared properties, in declaration order, without the BaseEntity members.
            Assert.Equal(new[] { "Id", "Name", "Grade", "Points", "Seen" }, DataModelConverter.GetFieldInfoList(a).Select(x => x.Name));
        }

        [Fact]
        public void Small_helpers()
        {
            // Compared with a fixed lowercase hex digest; the next line checks that two Korean
            // inputs hash differently.
            Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
                Encrypt.EncryptSHA512("abc"));
            Assert.NotEqual(Encrypt.EncryptSHA512("가"), Encrypt.EncryptSHA512("나"));

            dynamic first = Table().AsDynamicEnumerable().First();
            Assert.Equal("a", (string)first.Name);
            // A missing column surfaces as a runtime binder error on the dynamic row.
            Assert.Throws<Microsoft.CSharp.RuntimeBinder.RuntimeBinderException>(() => (object)first.Missing);

            using (var reader = Table().CreateDataReader())
            {
                // Column lookup ignores case.
                Assert.True(reader.HasColumn("points"));
                Assert.False(reader.HasColumn("Other"));
            }

            var grid = new int[2, 3];
            var seen = new List<string>();
            grid.ForEach((array, index) => seen.Add(index[0] + "," + index[1]));
            // A 2x3 array gives six distinct index pairs; an array with a zero dimension never
            // calls back.
            Assert.Equal(6, seen.Distinct().Count());
            new int[0, 2].ForEach((array, index) => seen.Add("empty"));
            Assert.DoesNotContain("empty", seen);

            var entity = new Customer { Id = 3, Name = "c", __IsUpdate = true, __UpdateFields = new List<string> { "Name" }, __objectStateEntry = new Customer { Name = "b" } };
            var clone = entity.CloneJson();
            Assert.NotSame(entity, clone);
            // The clone carries the flags, the changed-field list and a snapshot.
            Assert.Equal((3, "c", true, "Name"), (clone.Id, clone.Name, clone.__IsUpdate, clone.__UpdateFields.Single()));
            Assert.NotNull(clone.__objectStateEntry);

            entity.Orders = new List<Order> { new Order { Amount = 5m, Customer = entity } };
            clone = entity.CloneJson();
            // With a Customer to Order to Customer cycle, the clone's order points back at the
            // clone, not at the original.
            Assert.Same(clone, clone.Orders.Single().Customer);
        }

        [Fact]
        public async Task AsyncLock_makes_a_second_lock_wait_for_the_first()
        {
            var gate = new AsyncLock();
            var first = await gate.LockAsync();
            var second = gate.LockAsync();

            await Task.Delay(50);
            // The second lock stays pending while the first is held. Disposing the first twice
            // must not throw, and the second then completes within five seconds.
            Assert.False(second.IsCompleted);
            first.Dispose();
            first.Dispose();
            (await second.WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
            (await gate.LockAsync().WaitAsync(TimeSpan.FromSeconds(5))).Dispose();
        }
    }
}
