using System.Linq;
using System.Threading.Tasks;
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
            await repo.SetDbSource();

            Assert.Equal(new[] { "Alice", "Bob", "Carol" }, repo.OrderBy(x => x.Id).Select(x => x.Name));
            Assert.True(repo.All(x => !x.__IsNew && !x.__IsUpdate && x.__objectStateEntry is Customer));
        }

        [Fact]
        public async Task Editing_a_loaded_item_marks_it_updated_with_only_that_field()
        {
            var repo = Db.Repo<Customer>();
            await repo.SetDbSource();
            var bob = repo.Single(x => x.Name == "Bob");

            bob.Level = 7;

            Assert.True(bob.__IsUpdate);
            Assert.Equal(new[] { "Level" }, bob.__UpdateFields);
            Assert.Single(repo.EditedItems);
        }
    }
}
