/*
 * Runs DbContext end to end on a new SQLite file for each test, reached through the
 * System.Data.SqlClient types. NewContext signs in user 7 of client 3 unless told not to, and
 * seeds Items, whose entity is auditable, and Plain, whose entity is not. Each test then calls one
 * group of DbContext methods and reads the rows back through DbContext itself or through the
 * helpers Names and Text. Across the tests, auditable rows are only marked IsDeleted on delete and
 * hidden from DbContext's own reads, while Plain rows are removed and always read. No test depends
 * on another's rows.
 */
using Galvelin.CommonModel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Xunit;

#pragma warning disable CS0618 // the obsolete GetPagedList forms are still offered, so they are tested

namespace Galvelin.EntityFramework.Tests
{
    /// <summary>
    /// Auditable entity on the Items table. The tests expect the signed-in user's claims to fill
    /// its AddedBy, EditedBy and ClientID.
    /// </summary>
    [TableName("Items")]
    public class Item : AuditableBaseEntity
    {
        [PrimaryKey]
        public int ItemID { get; set; }
        public string Name { get; set; }
        public int? ParentID { get; set; }
        public int? ClientID { get; set; }
        /// <summary>
        /// Items has no Note column, yet the save that sets Note succeeds, so the tests take a
        /// property marked this way to be left out of writes.
        /// </summary>
        [Description("ignore")]
        public string Note { get; set; }
    }

    /// <summary>
    /// Has no TableName attribute, and its table is called Plain, so the tests rely on the class
    /// name serving as the table name. Not being auditable, its rows are read whatever their
    /// IsDeleted, and they are removed on delete.
    /// </summary>
    public class Plain : BaseEntity
    {
        [PrimaryKey]
        public int PlainID { get; set; }
        public string Name { get; set; }
        public int? ParentID { get; set; }
    }

    public class DbContextTests
    {
        /// <summary>
        /// Audit dates are compared as text in the yyyy-MM-dd form that NewContext sets as
        /// DateFormat:SQL by default.
        /// </summary>
        private static readonly string Today = DateTime.UtcNow.ToString("yyyy-MM-dd");

        // DbContext as an ASP.NET Core caller builds it, on a new database with a few rows; row 3 of each table has IsDeleted=1.
        // Not async: the HttpContext that HttpContextAccessor holds would not flow back out of an async method.
        private static DbContext NewContext(bool signedIn = true, string dateFormat = "yyyy-MM-dd")
        {
            // A GUID file name in the temp folder gives each call its own database, so no test
            // sees another's rows.
            var connection = new SqlConnection($"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}");
            // With signedIn false the identity has no claims; the tests use this to check audit
            // and ClientID values taken from the entity instead.
            var claims = signedIn ? new[] { new Claim("UserID", "7"), new Claim("ClientID", "3") } : new Claim[0];
            var httpAccessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test")) } };
            // Passing null leaves the key present with no value, and the tests then expect audit
            // dates written as MM-dd-yyyy.
            var settings = new Dictionary<string, string> { ["DateFormat:SQL"] = dateFormat };
            var db = new DbContext(connection, httpAccessor, new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            // Plain gets an IsDeleted column but no audit columns, so its deleted row 3 tests that
            // only auditable entities are filtered.
            db.ExecuteAsync(@"CREATE TABLE Items (ItemID INTEGER PRIMARY KEY, Name TEXT, ParentID INT, ClientID INT,
                    AddedBy INT, AddedOn DATETIME, EditedBy INT, EditedOn DATETIME, IsDeleted BIT);
                CREATE TABLE Plain (PlainID INTEGER PRIMARY KEY, Name TEXT, ParentID INT, IsDeleted BIT);
                INSERT INTO Items (ItemID, Name, ParentID, ClientID, IsDeleted) VALUES
                    (1, 'apple', NULL, 3, 0), (2, 'banana', 1, 3, 0), (3, 'cherry', 1, 3, 1), (4, 'date', 1, 3, 0);
                INSERT INTO Plain VALUES (1, 'one', NULL, 0), (2, 'two', 1, 0), (3, 'three', 1, 1)").GetAwaiter().GetResult();
            return db;
        }
        /// <summary>
        /// Reads the Name column of each row meeting the raw where text. Being a caller's query, it
        /// gets no IsDeleted filter, so marked rows appear unless where leaves them out.
        /// </summary>
        private static async Task<IEnumerable<string>> Names(DbContext db, string table, string where = "1=1")
        {
            return await db.GetListByQueryAsync<string>($"SELECT Name FROM {table} WHERE {where}");
        }
        /// <summary>
        /// Gives, for example, "3: two" for a page holding one row out of three matching rows.
        /// </summary>
        private static string Text(PagedList<Plain> page)
        {
            return $"{page.TotalCount}: {string.Join(",", page.Items.Select(p => p.Name))}";
        }

        [Fact]
        public async Task GetAsyncByKeyHidesSoftDeletedAuditableRows()
        {
            var db = NewContext();
            Assert.Equal("apple", (await db.GetAsync<Item>(1)).Name);
            // Row 3 is marked deleted, so the auditable Item gets null, as it does for the missing
            // key 9.
            Assert.Null(await db.GetAsync<Item>(3));
            Assert.Null(await db.GetAsync<Item>(9));
            // Plain is not auditable, so its row 3 comes back despite IsDeleted=1.
            Assert.Equal("three", (await db.GetAsync<Plain>(3)).Name);
        }

        [Fact]
        public async Task GetAsyncByCondition()
        {
            var db = NewContext();
            // The condition is SQL whose @-parameters are filled from the anonymous object's
            // properties of the same name.
            Assert.Equal(2, (await db.GetAsync<Item>("Name=@Name", new { Name = "banana" })).ItemID);
            // Cherry exists but is marked deleted, so a search by condition skips it too.
            Assert.Null(await db.GetAsync<Item>("Name=@Name", new { Name = "cherry" }));
            Assert.Equal(3, (await db.GetAsync<Plain>("Name=@Name", new { Name = "three" })).PlainID);
        }

        [Fact]
        public async Task GetFieldsAsyncReadsChosenFields()
        {
            var db = NewContext();
            // Reads only the named column of the first matching row, as the second type argument.
            Assert.Equal("banana", await db.GetFieldsAsync<Item, string>("Name", "ItemID=@Id", new { Id = 2 }));
            Assert.Null(await db.GetFieldsAsync<Item, string>("Name", "ItemID=@Id", new { Id = 3 }));
            Assert.Equal("three", await db.GetFieldsAsync<Plain, string>("Name", "PlainID=@Id", new { Id = 3 }));
            // With no condition, the first row not marked deleted is read: apple, key 1.
            Assert.Equal("apple", await db.GetFieldsAsync<Item, string>("Name"));
        }

        [Fact]
        public async Task GetByQueryAsyncReadsAValueOrARow()
        {
            var db = NewContext();
            // A caller's query gets no IsDeleted filter: COUNT(*) sees all 4 rows, and the next
            // line reads the deleted cherry.
            Assert.Equal(4, await db.GetByQueryAsync<int>("SELECT COUNT(*) FROM Items"));
            Assert.Equal("cherry", (await db.GetByQueryAsync<Item>("SELECT * FROM Items WHERE ItemID=@Id", new { Id = 3 })).Name);
        }

        [Fact]
        public async Task GetListAsyncLeavesOutSoftDeletedAuditableRows()
        {
            var db = NewContext();
            // Key 3 is left out for Items but kept for Plain.
            Assert.Equal(new[] { "apple", "banana", "date" }, (await db.GetListAsync<Item>()).Select(i => i.Name));
            Assert.Equal(new[] { "banana", "date" }, (await db.GetListAsync<Item>("ParentID=@Id", new { Id = 1 })).Select(i => i.Name));
            Assert.Equal(new[] { "one", "two", "three" }, (await db.GetListAsync<Plain>()).Select(p => p.Name));
            Assert.Equal(new[] { "two", "three" }, (await db.GetListAsync<Plain>("ParentID=@Id", new { Id = 1 })).Select(p => p.Name));
        }

        [Fact]
        public async Task GetListFieldsAsyncReadsAllOnAnEmptyCondition()
        {
            var db = NewContext();
            // The condition may be left out, or given as literal SQL with no parameters.
            Assert.Equal(new[] { "apple", "banana", "date" }, await db.GetListFieldsAsync<Item, string>("Name"));
            Assert.Equal(new[] { "banana", "date" }, await db.GetListFieldsAsync<Item, string>("Name", "ParentID=1"));
            Assert.Equal(new[] { "one", "two", "three" }, await db.GetListFieldsAsync<Plain, string>("Name"));
            Assert.Equal(new[] { "two", "three" }, await db.GetListFieldsAsync<Plain, string>("Name", "ParentID=1"));
        }

        [Fact]
        public async Task GetListByQueryAsyncReadsTheCallersQuery()
        {
            var db = NewContext();
            // The order comes only from the caller's ORDER BY, which is alphabetical, so three
            // comes before two.
            Assert.Equal(new[] { "one", "three", "two" }, await db.GetListByQueryAsync<string>("SELECT Name FROM Plain ORDER BY Name"));
        }

        [Fact]
        public async Task GetListOfIdValuePairAsync()
        {
            var db = NewContext();
            // ID comes from the PrimaryKey column and Value from the named column; key 3 drops out
            // as deleted.
            Assert.Equal(new[] { "2 banana", "4 date" }, (await db.GetListOfIdValuePairAsync<Item>("Name", "ParentID=1")).Select(p => $"{p.ID} {p.Value}"));
            Assert.Equal(new[] { "1 one", "2 two", "3 three" }, (await db.GetListOfIdValuePairAsync<Plain>("Name")).Select(p => $"{p.ID} {p.Value}"));
        }

        [Fact]
        public async Task GetListOfIdValueParentPairAsync()
        {
            var db = NewContext();
            // A null ParentID prints as nothing, which leaves the trailing space in "1 apple ".
            Assert.Equal(new[] { "1 apple ", "2 banana 1", "4 date 1" }, (await db.GetListOfIdValueParentPairAsync<Item>("Name", "ParentID")).Select(p => $"{p.ID} {p.Value} {p.ParentID}"));
            // Here the condition is the third argument, and Plain keeps its deleted row 3.
            Assert.Equal(new[] { "2 two 1", "3 three 1" }, (await db.GetListOfIdValueParentPairAsync<Plain>("Name", "ParentID", "ParentID=1")).Select(p => $"{p.ID} {p.Value} {p.ParentID}"));
        }

        [Fact]
        public async Task SaveAsyncInsertsOnKeyZeroAndUpdatesOtherwise()
        {
            var db = NewContext();
            // A key of 0 inserts. The entity gives AddedBy 1 and ClientID 5, yet the next
            // assertion expects 7 and 3, taken from the UserID and ClientID claims.
            await db.SaveAsync(new Item { Name = "fig", ClientID = 5, AddedBy = 1, Note = "not a column" });
            var added = await db.GetAsync<Item>("Name='fig'");
            Assert.Equal($"7 3 {Today} False ", $"{added.AddedBy} {added.ClientID} {added.AddedOn:yyyy-MM-dd} {added.IsDeleted} {added.EditedBy}");
            // Read as text, AddedOn is exactly the yyyy-MM-dd date, so it was written in the
            // configured format with no time part.
            Assert.Equal(Today, await db.GetByQueryAsync<string>("SELECT AddedOn FROM Items WHERE Name='fig'"));

            // A non-zero key updates row 3, even though that row is marked deleted.
            await db.SaveAsync(new Item { ItemID = 3, Name = "cherry2", ClientID = 5 });
            // GetAsync hides deleted rows, so getting row 3 back shows that the update wrote the
            // entity's IsDeleted false over the stored 1.
            var edited = await db.GetAsync<Item>(3);
            // EditedBy comes from the claim, and ClientID stays 3 although the entity gave 5.
            Assert.Equal($"cherry2 7 {Today} 3", $"{edited.Name} {edited.EditedBy} {edited.EditedOn:yyyy-MM-dd} {edited.ClientID}");

            // Plain saves the same way without audit fields: the insert gets key 4 and key 1 is
            // renamed, which gives uno, two, three, four.
            await db.SaveAsync(new Plain { Name = "four" });
            await db.SaveAsync(new Plain { PlainID = 1, Name = "uno" });
            Assert.Equal(new[] { "uno", "two", "three", "four" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task WithoutClaimsAuditColumnsAndClientIdComeFromTheEntityAndDatesFromTheDefaultFormat()
        {
            // With no claims and no date format, the checks below expect the entity's own AddedBy,
            // ClientID and EditedBy to be written, and AddedOn to be written as MM-dd-yyyy.
            var db = NewContext(signedIn: false, dateFormat: null);
            await db.SaveAsync(new Item { Name = "fig", ClientID = 5, AddedBy = 1 });
            await db.SaveAsync(new Item { ItemID = 1, Name = "apricot", EditedBy = 2 });
            // An Item can be read from a query that selects only some of its columns.
            var added = await db.GetByQueryAsync<Item>("SELECT AddedBy, ClientID FROM Items WHERE Name='fig'");
            Assert.Equal("1 5", $"{added.AddedBy} {added.ClientID}");
            Assert.Equal(DateTime.UtcNow.ToString("MM-dd-yyyy"), await db.GetByQueryAsync<string>("SELECT AddedOn FROM Items WHERE Name='fig'"));
            Assert.Equal(2, await db.GetByQueryAsync<int>("SELECT EditedBy FROM Items WHERE Name='apricot'"));
            // With no UserID claim, UpdateAsync leaves EditedBy empty, as the assertion below
            // expects for row 4, whose EditedBy started as NULL.
            await db.UpdateAsync<Item>("Name=@Name", "ItemID=@Id", new { Name = "kiwi", Id = 4 });
            var edited = await db.GetAsync<Item>(4);
            Assert.Equal("kiwi ", $"{edited.Name} {edited.EditedBy}");
        }

        [Fact]
        public async Task SaveExceptNullFieldAsyncWritesOnlyWhatIsNotNull()
        {
            var db = NewContext();
            // Only the non-null ParentID is written to row 2, so Name stays banana, and EditedBy
            // still gets 7 from the claim.
            await db.SaveExceptNullFieldAsync(new Item { ItemID = 2, ParentID = 4 });
            // An insert that gives only Name; AddedBy is still filled from the claim.
            await db.SaveExceptNullFieldAsync(new Item { Name = "fig" });
            var edited = await db.GetAsync<Item>(2);
            Assert.Equal("banana 4 7", $"{edited.Name} {edited.ParentID} {edited.EditedBy}");
            Assert.Equal(7, (await db.GetAsync<Item>("Name='fig'")).AddedBy);
        }

        [Fact]
        public async Task SaveMasterGivesTheNewOrTheGivenKey()
        {
            var db = NewContext();
            // With four rows seeded the new key is 5, while a given key comes back unchanged.
            Assert.Equal(5, await db.SaveMasterAsync(new Item { Name = "fig" }));
            Assert.Equal(2, await db.SaveMasterAsync(new Item { ItemID = 2, Name = "banana2" }));
            // The null-skipping form returns keys the same way: 6 for grape and 2 for the update.
            Assert.Equal(6, await db.SaveMasterExceptNullFieldAsync(new Item { Name = "grape" }));
            // Writing only ParentID keeps the name banana2 set two lines up, as the list below
            // shows.
            Assert.Equal(2, await db.SaveMasterExceptNullFieldAsync(new Item { ItemID = 2, ParentID = 4 }));
            Assert.Equal(new[] { "apple", "banana2", "date", "fig", "grape" }, await Names(db, "Items", "IsDeleted=0"));
            Assert.Equal(4, (await db.GetAsync<Item>(2)).ParentID);
        }

        [Fact]
        public async Task SaveSubItemListAsyncReplacesOrAddsToTheChildren()
        {
            var db = NewContext();
            // Child 2 is updated and fig is inserted. Neither sets ParentID, yet both end up under
            // parent 1, so the method writes the parent value into each child.
            var children = new List<Item> { new Item { ItemID = 2, Name = "banana2" }, new Item { Name = "fig" } };
            // The result 2 counts the children saved. Date, a child of 1 that is not in the list,
            // drops out of the non-deleted names below.
            Assert.Equal(2, await db.SaveSubItemListAsync(children, "ParentID", 1));
            Assert.Equal(new[] { "banana2", "fig" }, await Names(db, "Items", "ParentID=1 and IsDeleted=0"));
            // The fourth argument is the transaction, null here. Passing false keeps the existing
            // children, so grape is added beside banana2 and fig and the result is 1.
            Assert.Equal(1, await db.SaveSubItemListAsync(new List<Item> { new Item { Name = "grape" } }, "ParentID", 1, null, false));
            Assert.Equal(new[] { "banana2", "fig", "grape" }, await Names(db, "Items", "ParentID=1 and IsDeleted=0"));
            // For Plain the child left out, three, is removed outright, because Names has no
            // IsDeleted filter here and still doesn't list it.
            Assert.Equal(2, await db.SaveSubItemListAsync(new List<Plain> { new Plain { PlainID = 2, Name = "two2" }, new Plain { Name = "four" } }, "ParentID", 1));
            Assert.Equal(new[] { "two2", "four" }, await Names(db, "Plain", "ParentID=1"));
        }

        [Fact]
        public async Task SaveListAsyncFirstDeletesWhatMeetsTheCondition()
        {
            var db = NewContext();
            // Rows meeting ParentID=1 are deleted before the list is saved: date is marked
            // deleted, banana is renamed and fig is added.
            await db.SaveListAsync(new[] { new Item { ItemID = 2, Name = "banana2", ParentID = 1 }, new Item { Name = "fig", ParentID = 1 } }, "ParentID=1");
            Assert.Equal(new[] { "apple", "banana2", "fig" }, await Names(db, "Items", "IsDeleted=0"));
            await db.SaveListAsync(new[] { new Plain { PlainID = 2, Name = "two2", ParentID = 1 } }, "ParentID=1");
            // An empty condition with false adds four and deletes nothing.
            await db.SaveListAsync(new[] { new Plain { Name = "four" } }, "", null, false);
            Assert.Equal(new[] { "one", "two2", "four" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task UpdateAsyncSetsFieldsWhereTheConditionHolds()
        {
            var db = NewContext();
            // The set clause and the condition share one parameter object. ParentID=1 matches rows
            // 2, 3 and 4, including the deleted row 3, so three names become kiwi.
            await db.UpdateAsync<Item>("Name=@Name", "ParentID=@Id", new { Name = "kiwi", Id = 1 });
            await db.UpdateAsync<Plain>("Name=@Name", "PlainID=@Id", new { Name = "uno", Id = 1 });
            var edited = await db.GetAsync<Item>(4);
            // Auditable rows also get EditedBy 7 and today's EditedOn.
            Assert.Equal($"kiwi 7 {Today}", $"{edited.Name} {edited.EditedBy} {edited.EditedOn:yyyy-MM-dd}");
            Assert.Equal(new[] { "apple", "kiwi", "kiwi", "kiwi" }, await Names(db, "Items"));
            Assert.Equal(new[] { "uno", "two", "three" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task DeleteAsyncByKeyMarksAuditableRowsAndRemovesOthers()
        {
            var db = NewContext();
            // Deleting Item 1 affects one row, which stays in the table marked IsDeleted; Plain
            // row 1 is removed.
            Assert.Equal(1, await db.DeleteAsync<Item>(1));
            await db.DeleteAsync<Plain>(1);
            // A raw query is used here because GetAsync would hide the marked row.
            var deleted = await db.GetByQueryAsync<Item>("SELECT * FROM Items WHERE ItemID=1");
            Assert.Equal($"True 7 {Today}", $"{deleted.IsDeleted} {deleted.EditedBy} {deleted.EditedOn:yyyy-MM-dd}");
            Assert.Equal(new[] { "two", "three" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task DeleteAsyncByConditionMarksAuditableRowsAndRemovesOthers()
        {
            var db = NewContext();
            // Items rows 2 and 4 are marked (row 3 already was), and Plain rows 2 and 3 are
            // removed.
            await db.DeleteAsync<Item>("ParentID=1");
            await db.DeleteAsync<Plain>("ParentID=1");
            Assert.Equal(new[] { "apple" }, await Names(db, "Items", "IsDeleted=0"));
            Assert.Equal(7, (await db.GetByQueryAsync<Item>("SELECT * FROM Items WHERE ItemID=4")).EditedBy);
            Assert.Equal(new[] { "one" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task DeleteSubItemsAsyncMarksAuditableRowsAndRemovesOthers()
        {
            var db = NewContext();
            // Deletes the rows whose named column equals the value, marking or removing them as
            // DeleteAsync does.
            await db.DeleteSubItemsAsync<Item>("ParentID", 1);
            await db.DeleteSubItemsAsync<Plain>("ParentID", 1);
            Assert.Equal(new[] { "apple" }, await Names(db, "Items", "IsDeleted=0"));
            Assert.Equal(7, (await db.GetByQueryAsync<Item>("SELECT * FROM Items WHERE ItemID=4")).EditedBy);
            Assert.Equal(new[] { "one" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task NonIdentityInsertKeepsTheKeys()
        {
            var db = NewContext();
            // The keys 10, 20 and 30 are written as given and are listed after the seeded 1 to 3.
            await db.NonIdentityInsertAsync(new Plain { PlainID = 10, Name = "ten" });
            await db.NonIdentityInsertRangeAsync(new[] { new Plain { PlainID = 20, Name = "twenty" }, new Plain { PlainID = 30, Name = "thirty" } });
            Assert.Equal(new[] { "1 one", "2 two", "3 three", "10 ten", "20 twenty", "30 thirty" }, (await db.GetListOfIdValuePairAsync<Plain>("Name")).Select(p => $"{p.ID} {p.Value}"));
        }

        [Fact]
        public async Task IdentityInsertKeepsTheKeys()
        {
            var db = NewContext();
            // Explicit keys go into Items as given, and AddedBy is still filled from the claim.
            await db.IdentityInsertAsync(new Item { ItemID = 10, Name = "ten" });
            await db.IdentityInsertRangeAsync(new[] { new Item { ItemID = 20, Name = "twenty" }, new Item { ItemID = 30, Name = "thirty" } });
            Assert.Equal(new[] { "10 ten", "20 twenty", "30 thirty" }, (await db.GetListOfIdValuePairAsync<Item>("Name", "ItemID>=10")).Select(p => $"{p.ID} {p.Value}"));
            Assert.Equal(7, (await db.GetAsync<Item>(20)).AddedBy);
        }

        [Fact]
        public async Task ExecuteAsyncGivesTheRowsAffected()
        {
            var db = NewContext();
            // Plain rows 2 and 3 have ParentID 1, so 2 rows are affected; the deleted row 3 counts
            // like any other.
            Assert.Equal(2, await db.ExecuteAsync("UPDATE Plain SET Name='x' WHERE ParentID=@Id", new { Id = 1 }));
            Assert.Equal(new[] { "one", "x", "x" }, await Names(db, "Plain"));
        }

        [Fact]
        public async Task GetPagedListGivesAPageAndTheTotalCount()
        {
            var db = NewContext();
            // The base request: Plain ordered by Name (one, three, two), in pages of two starting
            // at page 1.
            PagedListQueryModel Model(string search) => new PagedListQueryModel { Select = "SELECT * FROM Plain", SearchString = search, OrderByFieldName = "Name", PageIndex = 1, PageSize = 2 };
            var all = Model("");
            // PageIndex counts from 1, so page 2 of size 2 skips one and three and gives two, with
            // 3 rows in all.
            all.PageIndex = 2;
            Assert.Equal("3: two", Text(await db.GetPagedList<Plain>(all)));
            var like = Model("t");
            // WhereCondition may use parameters from the second argument. With Parent 1 only two
            // and three remain, and both contain t.
            like.WhereCondition = "ParentID=@Parent";
            like.SearchLikeColumnNames = new List<string> { "Name" };
            Assert.Equal("2: three,two", Text(await db.GetPagedList<Plain>(like, new { Parent = 1 })));
            var equals = Model("two");
            equals.SearchEqualsColumnNames = new List<string> { "Name" };
            Assert.Equal("1: two", Text(await db.GetPagedList<Plain>(equals)));
            // An in-list search on the key, so "1,3" picks rows 1 and 3.
            var inList = Model("1,3");
            inList.SearchInColumnNames = new List<string> { "PlainID" };
            Assert.Equal("2: one,three", Text(await db.GetPagedList<Plain>(inList)));
            // The space after the comma does not stop three from matching.
            var inNames = Model("two, three");
            inNames.SearchInColumnNames = new List<string> { "Name" };
            Assert.Equal("2: three,two", Text(await db.GetPagedList<Plain>(inNames)));
        }

        [Fact]
        public async Task ObsoleteGetPagedListFormsSearchByOperator()
        {
            var db = NewContext();
            PagedListSearchPostModel Model(string search, string column = null, string searchOperator = null) => new PagedListSearchPostModel
            {
                Query = "SELECT * FROM Plain", SearchString = search, SearchColumnName = column, SearchOperator = searchOperator,
                OrderByFieldName = "PlainID", PageIndex = 1, PageSize = 2
            };
            // Ordered by PlainID, page 1 holds one and two of 3 rows.
            Assert.Equal("3: one,two", Text(await db.GetPagedList<Plain>(Model(""))));
            Assert.Equal("1: two", Text(await db.GetPagedList<Plain>(Model("two", "Name", "="))));
            Assert.Equal("2: one,three", Text(await db.GetPagedList<Plain>(Model("1,3", "PlainID", "in"))));
            Assert.Equal("2: two,three", Text(await db.GetPagedList<Plain>(Model("two, three", "Name", "in"))));
            // With no operator the search works as LIKE: one has no t, so two and three remain.
            Assert.Equal("2: two,three", Text(await db.GetPagedList<Plain>(Model("t", "Name"))));

            List<SearchField> Fields(string name, string searchOperator) => new List<SearchField> { new SearchField { FieldName = name, SearchOperator = searchOperator } };
            // The SearchField list supplies the column and operator in place of the model's own.
            Assert.Equal("1: two", Text(await db.GetPagedList<Plain>(Model("two"), Fields("Name", "="))));
            Assert.Equal("2: one,three", Text(await db.GetPagedList<Plain>(Model("1,3"), Fields("PlainID", "in"))));
            Assert.Equal("2: two,three", Text(await db.GetPagedList<Plain>(Model("two, three"), Fields("Name", "in"))));
            Assert.Equal("2: two,three", Text(await db.GetPagedList<Plain>(Model("t"), Fields("Name", "like"))));

            // A plain list of column names searches with LIKE: e is in one and three but not in
            // two.
            Assert.Equal("2: one,three", Text(await db.GetPagedList<Plain>(Model("e"), new List<string> { "Name" })));
        }

        [Fact]
        public async Task GetSearchListSortsByTheFirstColumnDescendingWhenNoOrderIsGiven()
        {
            var db = NewContext();
            SearchPostModel Model(string search, string column, string searchOperator) => new SearchPostModel
            {
                Query = "SELECT * FROM Plain", SearchString = search, SearchColumnName = column, SearchOperator = searchOperator, OrderByFieldName = "Name"
            };
            // With no search and no OrderByFieldName, rows come sorted by the first column,
            // PlainID, descending. No paging is applied, and Plain's deleted row is included.
            Assert.Equal(new[] { "three", "two", "one" }, (await db.GetSearchList<Plain>(new SearchPostModel { Query = "SELECT * FROM Plain" })).Select(p => p.Name));
            Assert.Equal(new[] { "two" }, (await db.GetSearchList<Plain>(Model("two", "Name", "="))).Select(p => p.Name));
            // Here the OrderByFieldName Name sorts the matches.
            Assert.Equal(new[] { "one", "two" }, (await db.GetSearchList<Plain>(Model("1,2", "PlainID", "in"))).Select(p => p.Name));
            Assert.Equal(new[] { "three", "two" }, (await db.GetSearchList<Plain>(Model("two, three", "Name", "in"))).Select(p => p.Name));
            // A null operator again means LIKE, which picks three and two by t.
            Assert.Equal(new[] { "three", "two" }, (await db.GetSearchList<Plain>(Model("t", "Name", null))).Select(p => p.Name));
        }

        [Fact]
        public async Task GetDataTableFromADOReadsTheQuery()
        {
            var db = NewContext();
            // Synchronous; it reads the raw query into a DataTable, here Plain rows 2 and 3 in key
            // order.
            var table = db.GetDataTableFromADO("SELECT PlainID, Name FROM Plain WHERE ParentID=1");
            Assert.Equal(new object[] { "two", "three" }, table.Rows.Cast<DataRow>().Select(r => r["Name"]));
        }

        [Fact]
        public async Task GetDataSetFromADOGivesATablePerResultSet()
        {
            var db = NewContext();
            // Two statements give two tables: all 3 Plain rows, then a single row holding only
            // Name.
            var set = db.GetDataSetFromADO("SELECT * FROM Plain; SELECT Name FROM Plain WHERE PlainID=1");
            Assert.Equal(2, set.Tables.Count);
            Assert.Equal(3, set.Tables[0].Rows.Count);
            Assert.Equal("one", set.Tables[1].Rows[0]["Name"]);
        }

        [Fact]
        public async Task RollbackUndoesWhatTheCallsWrote()
        {
            var db = NewContext();
            // The connection is opened by hand because BeginTransaction needs an open connection.
            // Each call below is passed the transaction.
            db.DbConnection.Open();
            using (var transaction = db.DbConnection.BeginTransaction())
            {
                // The new key, 5, becomes grape's ParentID on the next line.
                var id = await db.SaveMasterAsync(new Item { Name = "fig" }, transaction);
                await db.SaveSubItemListAsync(new[] { new Item { Name = "grape" } }, "ParentID", id, transaction);
                await db.DeleteAsync<Plain>(1, transaction);
                // Read inside the transaction, the uncommitted fig and grape are seen, with keys 5
                // and 6.
                Assert.Equal(new[] { "fig", "grape" }, (await db.GetListAsync<Item>("ItemID>=@Id", new { Id = id }, transaction)).Select(i => i.Name));
                // Rollback undoes all three writes, so the reads after it, made outside the
                // transaction, see only the seeded rows.
                transaction.Rollback();
            }
            Assert.Equal(new[] { "apple", "banana", "date" }, (await db.GetListAsync<Item>()).Select(i => i.Name));
            // Plain again has its 3 rows, with the removed row 1 back.
            Assert.Equal(3, (await db.GetListAsync<Plain>()).Count);
        }
    }
}
