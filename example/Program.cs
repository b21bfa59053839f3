/*
 * Walks through DbContext once. It resets a SQLite file and builds the context from that
 * connection, a signed-in user's claims and a date-format setting. It then creates the Customers
 * table, saves three customers and reads each one back, and prints a page of two ordered by name.
 * Customer reaches its table through the TableName and PrimaryKey attributes and inherits the
 * audit fields, which is why the CREATE TABLE lists those columns.
 */
using Galvelin.CommonModel;
using Galvelin.EntityFramework;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Example
{
    [TableName("Customers")]
    public class Customer : AuditableBaseEntity
    {
        [PrimaryKey]
        public int CustomerID { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
    }

    public static class Program
    {
        public static async Task Main()
        {
            // Starting with no file lets CREATE TABLE succeed on every run and makes the keys
            // begin at 1.
            File.Delete("example.db");
            using var connection = new SqlConnection("Data Source=example.db");
            // As an ASP.NET Core back end hands them in: the signed-in user's claims and the app's settings.
            var httpAccessor = new HttpContextAccessor
            {
                HttpContext = new DefaultHttpContext
                {
                    User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("UserID", "7"), new Claim("ClientID", "3") }, "example"))
                }
            };
            var config = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["DateFormat:SQL"] = "yyyy-MM-dd" })
                .Build();
            var db = new DbContext(connection, httpAccessor, config);

            await db.ExecuteAsync(@"CREATE TABLE Customers (CustomerID INTEGER PRIMARY KEY, Name TEXT, City TEXT,
                AddedBy INT, AddedOn DATETIME, EditedBy INT, EditedOn DATETIME, IsDeleted BIT)");
            foreach (var (name, city) in new[] { ("Ada", "London"), ("Grace", "New York"), ("Linus", "Helsinki") })
            {
                // A key of 0 means insert, and the new key comes back: 1, 2 and 3 over the loop.
                var id = await db.SaveMasterAsync(new Customer { Name = name, City = city });
                var saved = await db.GetAsync<Customer>(id);
                // AddedBy prints 7, taken from the UserID claim. AddedOn equals today's date
                // because it is written as yyyy-MM-dd, with no time part.
                Console.WriteLine($"saved #{saved.CustomerID} {saved.Name} ({saved.City}), AddedBy {saved.AddedBy}, AddedOn today: {saved.AddedOn == DateTime.UtcNow.Date}");
            }

            // PageIndex counts from 1, so this page holds Ada and Grace, with TotalCount 3.
            var page = await db.GetPagedList<Customer>(new PagedListQueryModel
            {
                Select = "SELECT * FROM Customers",
                OrderByFieldName = "Name",
                PageIndex = 1,
                PageSize = 2
            });
            Console.WriteLine($"page {page.PageIndex} of size {page.PageSize}, {page.TotalCount} rows in all:");
            foreach (var customer in page.Items)
            {
                Console.WriteLine($"  #{customer.CustomerID} {customer.Name}");
            }
        }
    }
}
