/*
 * Exercises EntityHelper's reflection, conversion, filter and expression helpers on in-memory
 * objects, with no database involved. A nested Row type supplies the dotted paths, type
 * conversions, text filters and if-expressions that the tests walk through. A few checks reach
 * Order and Customer from the model file for column lists and type lookup by name. Each test
 * builds its own data from Sample or fresh rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvavo.RxControls.Data.Entity;
using Xunit;

namespace Elvavo.RxEntityFramework.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Covers a reference type, three numeric kinds, a nullable, a date and two self-typed
        /// navigations, so one type serves every conversion and nested path below; Child and Other
        /// stay null unless set.
        /// </summary>
        public class Row
        {
            public string Text { get; set; }
            public int Count { get; set; }
            public decimal Price { get; set; }
            public double Rate { get; set; }
            public int? Maybe { get; set; }
            public DateTime Day { get; set; }
            public Row Child { get; set; }
            public Row Other { get; set; }
        }

        /// <summary>
        /// Child is set and Other is left null, so paths through Child resolve while paths through
        /// Other or Child.Child stop at a null; Maybe stays null and Rate stays 0.
        /// </summary>
        static Row Sample() => new Row { Text = "Apple pie", Count = 5, Price = 2.5m, Day = new DateTime(2025, 3, 5, 14, 0, 0), Child = new Row { Text = "inner", Count = 1 } };

        [Fact]
        public void Dotted_paths_get_and_set_with_conversions()
        {
            var row = Sample();

            // A dotted path is walked one property at a time; a null step or an unknown name ends
            // the walk with null instead of throwing.
            Assert.Equal("inner", EntityHelper.GetPropValue(row, "Child.Text"));
            Assert.Null(EntityHelper.GetPropValue(new Row(), "Child.Text"));
            Assert.Null(EntityHelper.GetPropValue(row, "Child.Missing"));
            // The instance form resolves the same way: Child.Count is 1 on the sample and null
            // once Child is null.
            Assert.Equal(1, new EntityHelper().GetPathPropValue(row, "Child.Count"));
            Assert.Null(new EntityHelper().GetPathPropValue(new Row(), "Child.Count"));
            // GetProp returns the PropertyInfo of the last segment, from an object or from a type
            // alone, and null when an early segment is unknown.
            Assert.Equal(typeof(int), EntityHelper.GetProp(row, "Child.Count").PropertyType);
            Assert.Equal(typeof(string), EntityHelper.GetProp(typeof(Row), "Child.Text").PropertyType);
            Assert.Null(EntityHelper.GetProp(typeof(Row), "Nope.Text"));

            // Values are converted to the target property's type: "7" becomes int 7 on the nested
            // child, true becomes the lowercase string "true", and an empty string becomes 0 for
            // int, decimal and double but null for int?.
            EntityHelper.SetPropValue(row, "Child.Count", "7");
            EntityHelper.SetPropValue(row, "Text", true);
            EntityHelper.SetPropValue(row, "Count", "");
            EntityHelper.SetPropValue(row, "Price", "");
            EntityHelper.SetPropValue(row, "Rate", "");
            EntityHelper.SetPropValue(row, "Maybe", "");
            Assert.Equal((7, "true", 0, 0m, 0d, (int?)null), (row.Child.Count, row.Text, row.Count, row.Price, row.Rate, row.Maybe));

            // A numeric string fills the nullable int, while a non-numeric one for an int throws
            // InvalidCastException rather than writing 0.
            EntityHelper.SetPropValue(row, "Maybe", "12");
            Assert.Equal(12, row.Maybe);
            Assert.Throws<InvalidCastException>(() => EntityHelper.SetPropValue(row, "Count", "x"));
            // Setting through Child.Other.Child needs every step but the last to exist, so Other
            // is created first; the leaf is stored as the same reference.
            row.Child.Other = new Row();
            var leaf = new Row();
            EntityHelper.SetPropValue(row, "Child.Other.Child", leaf);
            Assert.Same(leaf, row.Child.Other.Child);
            // The statistics text is checked only for the marker it must contain after the lookups
            // above.
            Assert.Contains("캐시 히트", EntityHelper.GetPerformanceStats());
        }

        [Fact]
        public void Filter_matches_text_numbers_and_dates()
        {
            // Two rows that differ on every filtered field: Count 5 against 12, Price 2.5 against
            // 9, and days one apart, the first with a time of day.
            var rows = new List<Row> { Sample(), new Row { Text = "Banana", Count = 12, Price = 9m, Day = new DateTime(2025, 3, 6) } };
            IList<Row> Match(string field, string condition) =>
                EntityHelper.Filter(rows, new List<EntityFilterCondition> { new EntityFilterCondition { FieldName = field, Condition = condition } });

            // Text conditions match a substring without regard to case, so "NAN" finds only
            // Banana.
            Assert.Equal("Banana", Match("Text", "NAN").Single().Text);
            // A leading comparison operator works with or without a space, while a bare number
            // matches neither row, not even the one whose Count is 5.
            Assert.Equal("Banana", Match("Count", "> 6").Single().Text);
            Assert.Equal("Apple pie", Match("Count", "<6").Single().Text);
            Assert.Equal("Banana", Match("Price", "= 9").Single().Text);
            Assert.Empty(Match("Count", "5"));
            // A date condition matches the whole day, so the first row matches despite its
            // afternoon time; the eight-digit form without separators is read as a date too.
            Assert.Equal("Apple pie", Match("Day", "2025-03-05").Single().Text);
            Assert.Equal("Banana", Match("Day", "20250306").Single().Text);
            // A null field never satisfies a comparison.
            Assert.Empty(Match("Maybe", "=1"));
            // Conditions are combined with AND: both rows contain an a, but only the first has
            // Count under 10; the object overload returns the matches as objects.
            var both = new List<EntityFilterCondition> { new EntityFilterCondition { FieldName = "Text", Condition = "a" }, new EntityFilterCondition { FieldName = "Count", Condition = "<10" } };
            Assert.Equal("Apple pie", ((Row)EntityHelper.Filter(rows.Cast<object>(), both).Single()).Text);
        }

        [Fact]
        public void ParserEvaluate_picks_the_branch_of_each_if()
        {
            var row = Sample();

            // Each if(condition) x else y is replaced by the chosen word; with the sample's Count
            // of 5, 5 > 3 picks many.
            Assert.Equal("many", EntityHelper.ParserEvaluate("if({Count} > 3) many else few", row));
            // Text around the if-expressions is kept as written and each if is decided on its own:
            // 5 < 3 fails and gives few, while Child.Text equals "inner".
            Assert.Equal("[few] / inner", EntityHelper.ParserEvaluate("[if({Count} < 3) many else few] / if({Child.Text} == \"inner\") inner else outer", row));
            Assert.Equal("pie", EntityHelper.ParserEvaluate("if({Text} == \"Apple pie\") pie else other", row));
            // Child.Child is null, so the path value compares equal to the empty string and the
            // else branch wins.
            Assert.Equal("none", EntityHelper.ParserEvaluate("if({Child.Child.Text} != \"\") some else none", row));
            // A condition without a braced field throws ArgumentException, and an if without else
            // throws a plain Exception, the exact type Assert.Throws requires.
            Assert.Throws<ArgumentException>(() => EntityHelper.ParserEvaluate("if(nonsense) a else b", row));
            Assert.Throws<Exception>(() => EntityHelper.ParserEvaluate("if({Count} > 1) a", row));
        }

        [Fact]
        public void Conversions_and_equality_rules()
        {
            // An empty string becomes null for a nullable target, null becomes the default 0 for
            // int, and invalid text throws InvalidCastException.
            Assert.Null(EntityHelper.ConvertType("", typeof(int?)));
            Assert.Equal(0, EntityHelper.ConvertType(null, typeof(int)));
            Assert.Equal(3.5m, EntityHelper.ConvertType("3.5", typeof(decimal)));
            Assert.Throws<InvalidCastException>(() => EntityHelper.ConvertType("abc", typeof(int)));

            // ValueEquals compares across types, so 5 equals "5", while null against a value is
            // false.
            Assert.True(EntityHelper.ValueEquals(5, 5));
            Assert.True(EntityHelper.ValueEquals(5, "5"));
            Assert.False(EntityHelper.ValueEquals(null, 5));
            // AreValuesEqual compares the values found at the same path on two objects.
            Assert.True(EntityHelper.AreValuesEqual(Sample(), Sample(), "Child.Text"));
            Assert.False(EntityHelper.AreValuesEqual(Sample(), new Row(), "Text"));
            // AreCollectionsEqual compares items position by position and allows nulls, so the
            // same items in another order are not equal.
            Assert.True(EntityHelper.AreCollectionsEqual(new object[] { 1, "a", null }, new object[] { 1, "a", null }));
            Assert.False(EntityHelper.AreCollectionsEqual(new object[] { 1, 2 }, new object[] { 2, 1 }));
        }

        [Fact]
        public void Entity_fields_types_and_unique_strings()
        {
            // For the path Customer.Name on Order, the columns come from Customer in declaration
            // order, with the Orders list included.
            Assert.Equal(new[] { "Id", "Name", "Level", "Active", "Joined", "CreatedAt", "Orders" },
                EntityHelper.GetEntityFields("Customer.Name", typeof(Order)).Select(x => x.ColumnName));
            // a loaded assembly whose types cannot all be listed, then one loaded after it
            Type Emit(string name, bool create)
            {
                var type = System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName(name), System.Reflection.Emit.AssemblyBuilderAccess.Run).DefineDynamicModule(name).DefineType(name);
                return create ? type.CreateType() : null;
            }
            // This assembly's type is never created, so a type search must get past it and still
            // find the type in the assembly loaded after it.
            Emit("Half", false);
            Assert.Same(Emit("Whole", true), EntityHelper.GetTypeFromFullName("Whole"));
            // Full names also resolve to types from the test assembly.
            Assert.Equal(typeof(Order), EntityHelper.GetTypeFromFullName(typeof(Order).FullName));
            // The string overload gives the same fields; in Customer only Orders carries an
            // EntityJoin attribute, and exactly one field has join items.
            Assert.Single(EntityHelper.GetEntityFields("Customer.Name", typeof(Order).FullName).Where(x => x.EntityJoinItems.Count > 0));
            var customer = typeof(Order).GetProperty("Customer");
            // GetEntityField wraps a PropertyInfo and hands the same instance back through
            // Property.
            Assert.Same(customer, EntityRepositoryExtension.GetEntityField(customer).Property);

            // Fifty ids must all differ, and each must be 16 to 22 letters or digits.
            var ids = Enumerable.Range(0, 50).Select(_ => EntityHelper.CreateUniqueString()).ToList();
            Assert.Equal(50, ids.Distinct().Count());
            Assert.All(ids, x => Assert.Matches("^[A-Za-z0-9]{16,22}$", x));
        }
    }
}
